/*
 * Supplies the file side of the ProcessMap data service for an EPiServer 7 site, turning unified
 * virtual path providers and the owner page's own folder into ContentLink entries. Listing starts
 * from GetRootDirectories when no parent is given, then descends by matching a parent's virtual
 * path to the provider whose configured path prefixes it. A file lookup first reads the search
 * string as a virtual path and, if that yields nothing, runs a Lucene search limited to files, the
 * user's access rights and versioning root folders. Matches are turned into a parent chain by
 * CreateContentLinkReference. Services, the search switch and the path-to-provider map are
 * resolved on first use and kept in fields for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using EPiServer;
using EPiServer.Core;
using EPiServer.Search;
using EPiServer.Search.Queries.Lucene;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Hosting;
using EPiServer.Web.Routing;
using ProcessMap.EPiServer7.Common.Core;
using Meridium.Collections.Generic;
using ProcessMap.EPiServer7.Property;
using ProcessMapEditor.Data;

namespace ProcessMap.EPiServer7.Core
{
    /// <summary>
    /// The constructor is internal, so instances can only be created inside this assembly.
    /// </summary>
    internal class DataService : Common.Core.DataService
    {
        private UrlResolver _urlResolver;
        /// <summary>
        /// Nullable so that null means the setting has not been read yet.
        /// </summary>
        private bool? _isSearchActive;
        private IPermanentLinkMapper _permanentLinkMapper;
        private SearchIndexConfig _searchIndexConfig;
        /// <summary>
        /// Keys are the providers' configured "virtualPath" parameters; values are the providers
        /// themselves.
        /// </summary>
        private Dictionary<string, VirtualPathProvider> _virtualPathToVirtualPathProviderDictionary;
        
        protected override Type PropertyProcessMapType
        {
            get { return typeof (PropertyProcessMap); }
        }

        private UrlResolver UrlResolver
        {
            // Resolved from the service locator on first access and then reused.
            get { return _urlResolver ?? (_urlResolver = ServiceLocator.Current.GetInstance<UrlResolver>()); }
        }

        private bool IsSearchActive
        {
            get
            {
                if (!_isSearchActive.HasValue)
                {
                    // Read once; a later change to the search configuration is not seen by this
                    // instance.
                    _isSearchActive = SearchSettings.Config.Active;
                }
                return _isSearchActive.Value;
            }
        }

        private IPermanentLinkMapper PermanentLinkMapper
        {
            get { return _permanentLinkMapper ?? (_permanentLinkMapper = new ServiceLocationHelper(ServiceLocator.Current).PermanentLinkMapper()); }
        }

        private SearchIndexConfig SearchIndexConfig
        {
            get { return _searchIndexConfig ?? (_searchIndexConfig = ServiceLocator.Current.GetInstance<SearchIndexConfig>()); }
        }

        private Dictionary<string, VirtualPathProvider> VirtualPathToVirtualPathProviderDictionary
        {
            get
            {
                if (_virtualPathToVirtualPathProviderDictionary == null)
                {
                    var map = new Dictionary<string, VirtualPathProvider>();
                    // Each pair holds a provider as Key and its configuration as Value.
                    foreach(var pair in VirtualPathHandler.Instance.VirtualPathProviders)
                    {
                        // Only unified providers are kept; among them, versioning providers must
                        // also have ShowInFileManager set, while other unified providers always
                        // pass.
                        if(pair.Key is VirtualPathUnifiedProvider)
                        {
                            var versioningProvider = pair.Key as VirtualPathVersioningProvider;
                            if(versioningProvider == null || versioningProvider.ShowInFileManager)
                            {
                                // Add throws when two providers share a virtual path; the error is
                                // logged, the first provider keeps the key and the loop goes on
                                // with the rest.
                                try
                                {
                                    var virtualPath = pair.Value.Parameters["virtualPath"];
                                    map.Add(virtualPath, pair.Key);
                                }
                                catch(Exception ex)
                                {
                                    Log.Error("Cannot add virtualPathProvider", ex);
                                }
                            }
                        }
                    }
                    // The field is set only after the whole loop, so callers never see a
                    // half-built map.
                    _virtualPathToVirtualPathProviderDictionary = map;       
                }
                return _virtualPathToVirtualPathProviderDictionary;
            }
        }

        protected override string AssemblyName
        {
            get
            {
                return "ProcessMap.EPiServer7";
            }
        }

        internal DataService()
        {
        }

        #region File

        /// <summary>
        /// Lazy iterator: it yields the mapped roots first and loads the owner page only if the
        /// caller enumerates past them. The page-folder provider is skipped here because the
        /// owner's own page folder is added at the end instead.
        /// </summary>
        private IEnumerable<UnifiedDirectory> GetRootDirectories(ContentLink ownerContentLink)
        {
            foreach (var pair in VirtualPathToVirtualPathProviderDictionary)
            {
                var virtualPath = pair.Key;
                if (pair.Value == VirtualPathHandler.PageFolderProvider)
                {
                    continue;
                }
                // Results that are not UnifiedDirectory instances are left out.
                var directory = GenericHostingEnvironment.VirtualPathProvider.GetDirectory(virtualPath) as UnifiedDirectory;
                if (directory == null)
                {
                    continue;
                }
                yield return directory;
            }

            var ownerContent = GetContent<PageData>(ownerContentLink);
            if (ownerContent == null)
            {
                yield break;
            }
            // Only a versioning folder is yielded; a page without one adds nothing.
            var pageDirectory = ownerContent.GetPageDirectory(false) as VersioningDirectory;
            if (pageDirectory == null)
            {
                yield break;
            }
            yield return pageDirectory;
        }

        /// <summary>
        /// A null parent lists the top level (the roots); otherwise the parent's Id is read as a
        /// virtual path and its children are listed.
        /// </summary>
        protected override List<ContentLink> GetFileContentLinks(ContentLink parent, ContentLink ownerContentLink, string pageLanguage ,string uiLanguage)
        {
            var list = new List<ContentLink>();

            if (parent == null)
            {
                list.AddRange(GetRootDirectories(ownerContentLink).Select(directory => CreateContentLink(directory, uiLanguage)));
            }
            else
            {
                AddChildrenFromUrl(parent, list, uiLanguage);
            }

            return list;
        }

        private void AddChildrenFromUrl(ContentLink parent, ICollection<ContentLink> list, string uiLanguage)
        {
            // An Id that is not a valid virtual path gives an empty list instead of an error.
            if (!VirtualPathUtilityEx.IsValidVirtualPath(parent.Id))
            {
                return;
            }
            var relativePath = VirtualPathUtility.ToAppRelative(parent.Id);
            // The first key that prefixes the path wins, case-insensitively; for example
            // "~/Global/Docs/" matches a key "~/Global/". If keys nest, dictionary order decides.
            var virtualPathProvider = (from pair in VirtualPathToVirtualPathProviderDictionary
                                       where relativePath.StartsWith(pair.Key, StringComparison.InvariantCultureIgnoreCase)
                                       select pair.Value).FirstOrDefault();
            if (virtualPathProvider == null)
            {
                return;
            }

            var directory = virtualPathProvider.GetDirectory(parent.Id);
            this.AddFilesAndFoldersToList(directory, list, uiLanguage);
        }

        /// <summary>
        /// Folders are added before files; a null directory adds nothing.
        /// </summary>
        private void AddFilesAndFoldersToList(VirtualDirectory virtualDirectory, ICollection<ContentLink> list, string uiLanguage)
        {
            if (virtualDirectory == null)
            {
                return;
            }
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            foreach (VirtualDirectory virtualFolder in virtualDirectory.Directories)
            {
                var contentLink = CreateContentLink(virtualFolder, uiLanguage);
                list.Add(contentLink);
            }
            foreach (VirtualFile virtualFile in virtualDirectory.Files)
            {
                var contentLink = CreateContentLink(virtualFile, uiLanguage);
                list.Add(contentLink);
            }
        }

        /// <summary>
        /// The Id is the virtual path, so a returned folder link can be passed back as the parent
        /// in the next listing call.
        /// </summary>
        private static ContentLink CreateContentLink(VirtualFileBase virtualFile, string uiLanguage)
        {
            var contentLink = new ContentLink
            {
                Title = virtualFile.Name,
                Id = virtualFile.VirtualPath,
                Url = GetPermanentUrlForVirtualFile(virtualFile, uiLanguage)
            };
            var unifiedFile = virtualFile as UnifiedFile;
            if (unifiedFile != null)
            {
                contentLink.Information = new XmlSerializableDictionary<string, string>
                {
                    {GetTranslatedString("Created", uiLanguage), unifiedFile.Created.ToString(CultureInfo.CurrentUICulture)},
                    {GetTranslatedString("Changed", uiLanguage), unifiedFile.Changed.ToString(CultureInfo.CurrentUICulture)},
                };
            }

            var virtualDirectory = virtualFile as VirtualDirectory;
            if (virtualDirectory != null)
            {
                // Only the first child is checked, so a large folder is not enumerated just to set
                // the flag.
                contentLink.HasChildren = virtualDirectory.Children.GetEnumerator().MoveNext();
            }
            return contentLink;
        }

        /// <summary>
        /// The Id is the numeric content ID in invariant culture, so it does not depend on the
        /// current culture.
        /// </summary>
        protected override ContentLink CreateContentLink(IContent content, string language = null)
        {
            var contentLink = new ContentLink
                {
                    Id = content.ContentLink.ID.ToString(CultureInfo.InvariantCulture),
                    Title = content.Name,
                    Url = GetPermanentUrl(content, language),
                    Type = content.GetType().FullName
                };
            return contentLink;
        }

        /// <summary>
        /// Returns the mapped permanent URL with a language segment. For example, "~/link/a.pdf"
        /// with application path "/site" and language "sv" becomes "/site/sv/link/a.pdf". When no
        /// permanent link is mapped, the plain virtual path is returned. Needs a current HTTP
        /// request.
        /// </summary>
        protected static string GetPermanentUrlForVirtualFile(VirtualFileBase virtualFile, string uiLanguage)
        {
            var urlBuilder = new UrlBuilder(virtualFile.VirtualPath);
            var permanentLinkMap = EPiServer.Web.PermanentLinkMapper.Instance.Find(urlBuilder);
            if (permanentLinkMap != null && permanentLinkMap.HasPermanentLinkUrl)
            {
                var url = permanentLinkMap.PermanentLinkUrl.ToString();
                if (!string.IsNullOrEmpty(url) && url.StartsWith("~/"))
                {
                    // The preferred content culture applies only when no UI language is given.
                    var culture = EPiServer.Globalization.ContentLanguage.PreferredCulture.TwoLetterISOLanguageName;
                    if (!string.IsNullOrEmpty(uiLanguage))
                    {
                        culture = new CultureInfo(uiLanguage).TwoLetterISOLanguageName;
                    }
                    // Strips "~/" and then prepends the language segment and the application root,
                    // in that order.
                    url = url.Substring(2)
                        .Insert(0, culture + "/")
                        .Insert(0, VirtualPathUtility.AppendTrailingSlash(HttpContext.Current.Request.ApplicationPath));
                }
                return url;
            }
            return virtualFile.VirtualPath;
        }

        /// <summary>
        /// Unlike the file variant, the language goes into the query string through UrlBuilder
        /// rather than into the path. For example, "~/link/x" with application path "/" becomes
        /// "/link/x" plus the language query.
        /// </summary>
        protected string GetPermanentUrl(IContent content, string language)
        {
            var permanentUrl = PermanentLinkUtility.GetPermanentLinkUrl(content.ContentGuid, string.Empty).ToString();
            if (!string.IsNullOrEmpty(permanentUrl) && permanentUrl.StartsWith("~/"))
            {
                permanentUrl = VirtualPathUtility.AppendTrailingSlash(HttpContext.Current.Request.ApplicationPath) + permanentUrl.Substring(2);
                permanentUrl = new UrlBuilder(permanentUrl) {QueryLanguage = language}.ToString();
            }
            return permanentUrl;
        }

        protected override ContentLinkReference SearchEPiFile(string searchString, ContentLink ownerContentLink)
        {
            // The search index is consulted only when the string does not resolve directly as a
            // virtual path.
            return GetContentLinkReferenceFromUrl(searchString, ownerContentLink) ?? SearchInFiles(searchString, ownerContentLink);
        }
        
        private ContentLinkReference GetContentLinkReferenceFromUrl(string searchString, ContentLink ownerContentLink)
        {
            // Decoding comes before validation, so an encoded path such as "%7E%2FGlobal%2F" is
            // checked as "~/Global/".
            searchString = HttpUtility.UrlDecode(searchString);

            if (string.IsNullOrEmpty(searchString))
            {
                return null;
            }
            if (!VirtualPathUtilityEx.IsValidVirtualPath(searchString))
            {
                return null;
            }
            var relativePath = VirtualPathUtility.ToAppRelative(searchString);
            // Unlike AddChildrenFromUrl, this scans every registered provider rather than the
            // filtered map, so paths in providers hidden from the file manager still resolve.
            var virtualPathProvider = (from pair in VirtualPathHandler.Instance.VirtualPathProviders
                                       let virtualPath = pair.Value.Parameters["virtualPath"]
                                       where relativePath.StartsWith(virtualPath, StringComparison.InvariantCultureIgnoreCase)
                                       select pair.Key).FirstOrDefault();
            if (virtualPathProvider == null)
            {
                return null;
            }
            // Files are checked before directories, so a file match wins.
            var virtualFile = virtualPathProvider.GetFile(searchString);
            if (virtualFile != null)
            {
                return CreateContentLinkReference(virtualFile.VirtualPath, ownerContentLink);
            }
            var virtualDirectory = virtualPathProvider.GetDirectory(searchString);
            if (virtualDirectory != null)
            {
                return CreateContentLinkReference(virtualDirectory.VirtualPath, ownerContentLink);
            }
            return null;
        }

        /// <summary>
        /// Builds an AND of four parts: unified files only, the current user's ACL (for
        /// non-admins), the search text, and the owner's versioning roots. It returns the first hit
        /// that maps back to a URL and resolves as a path. Returns null when search is inactive.
        /// </summary>
        public ContentLinkReference SearchInFiles(string searchQuery, ContentLink ownerContentLink)
        {
            if (!IsSearchActive)
            {
                return null;
            }
            var rootQuery = new GroupQuery(LuceneOperator.AND);
            rootQuery.QueryExpressions.Add(new UnifiedFileQuery());
            // Administrators skip the ACL filter and can match any indexed file.
            if (!PrincipalInfo.HasAdminAccess)
            {
                var aclQuery = new AccessControlListQuery();
                aclQuery.AddAclForUser(PrincipalInfo.Current, HttpContext.Current);
                rootQuery.QueryExpressions.Add(aclQuery);
            }
            var fieldQuery = new FieldQuery(searchQuery);
            rootQuery.QueryExpressions.Add(fieldQuery);
            var searchRootQuery = GetSearchRootQuery(ownerContentLink);
            rootQuery.QueryExpressions.Add(searchRootQuery);

            var searchResults = SearchHandler.Instance.GetSearchResults(rootQuery, SearchIndexConfig.NamedIndexingService, SearchIndexConfig.NamedIndexes, 1, 1);
            foreach(var responseItem in searchResults.IndexResponseItems)
            {
                string url;
                // Hits whose URI cannot be mapped to a URL are skipped. A mapped hit is resolved
                // through the path lookup, so the result carries its parent chain.
                if (PermanentLinkMapper.TryToMapped(responseItem.Uri.ToString(), out url))
                {
                    return GetContentLinkReferenceFromUrl(url, ownerContentLink);
                }
            }
            return null;
        }

        /// <summary>
        /// ORs one VirtualPathQuery per root. Only versioning directories add a clause; other roots
        /// contribute nothing to the search scope.
        /// </summary>
        private GroupQuery GetSearchRootQuery(ContentLink ownerContentLink)
        {
            var searchRootQuery = new GroupQuery(LuceneOperator.OR);
            foreach (var rootDirectory in GetRootDirectories(ownerContentLink))
            {
                var versioningDirectory = rootDirectory as VersioningDirectory;
                if (versioningDirectory != null)
                {
                    var virtualPathQuery = new VirtualPathQuery();
                    virtualPathQuery.AddDirectoryNodes(versioningDirectory);
                    searchRootQuery.QueryExpressions.Add(virtualPathQuery);
                }
            }
            return searchRootQuery;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Walks up from virtualPath, adding one parent per folder, until it reaches one of the
        /// owner's roots or the application root. For example, "~/Global/Docs/a.pdf" with root
        /// "~/Global/" gives "a.pdf" → "Docs" → "~/Global/". The root link keeps only its Id and
        /// gets no Title.
        /// </summary>
        private ContentLinkReference CreateContentLinkReference(string virtualPath, ContentLink ownerContentLink)
        {
            if (string.IsNullOrEmpty(virtualPath))
            {
                return null;
            }

            var rootVirtualPaths = GetRootDirectories(ownerContentLink).Select(x => x.VirtualPath).ToList();

            var contentLinkReference = new ContentLinkReference
                                           {
                                               Id = virtualPath
                                           };

            var currentLink = contentLinkReference;
            var path = virtualPath;
            do
            {
                // Matching ignores case, so "~/global/" stops at a root "~/Global/".
                if (rootVirtualPaths.Contains(currentLink.Id, StringComparer.CurrentCultureIgnoreCase))
                {
                    break;
                }
                // Trimming the trailing slash makes a folder path like "~/Global/Docs/" yield
                // "Docs" as its title.
                path = path.TrimEnd('/');
                var index = path.LastIndexOf('/');
                currentLink.Title = path;
                // When no slash follows the first character, the whole remaining path becomes the
                // title and the walk ends.
                if (index > 0)
                {
                    currentLink.Title = path.Substring(index + 1);
                    path = path.Substring(0, index + 1);
                    // Stops before creating a link for "~/" or "/". Here `continue` goes to the
                    // while check, which passes because currentLink is the new parent.
                    if (!string.IsNullOrEmpty(path) && path != "~/" && path != "/")
                    {
                        var link = new ContentLinkReference { Id = path };
                        currentLink.Parent = link;
                        currentLink = link;
                        continue;
                    }
                }
                currentLink = null;
            } while (currentLink != null);
            return contentLinkReference;
        }

        #endregion
    }
}
