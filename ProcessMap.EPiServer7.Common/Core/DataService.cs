using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Filters;
using EPiServer.Framework.Localization;
using log4net;
using ProcessMap.EPiServer7.Common.Plugins.ProcessMap;
using ProcessMapEditor.Data;
using ProcessMapEditor.Data.V3;
using DataFactory = EPiServer.DataFactory;

namespace ProcessMap.EPiServer7.Common.Core
{
    /// <summary>
    /// The EPiServer 7 plug-in's data service: map files (EPiServerDataServiceBase) held by pages, and
    /// what map items link to (files, pages, maps), listed and searched for the editor.
    /// </summary>
    public abstract class DataService : EpiserverX.Common.EPiServerDataServiceBase
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(DataService));

        /// <summary>
        /// The service of the site; the plug-in's start-up sets it.
        /// </summary>
        public static DataService Instance { get; set; }

        /// <summary>
        /// The PropertyData class of map values.
        /// </summary>
        protected abstract Type PropertyProcessMapType { get; }

        /// <summary>
        /// The assembly of PropertyProcessMapType, by which page types know it.
        /// </summary>
        protected abstract string AssemblyName { get; }

        public override string ProcessMapBasePath
        {
            get { return new Uri(Settings.Instance.SiteUrl, EPiUtil.ProcessMapExtensionVirtualDir).AbsoluteUri; }
        }

        /// <summary>
        /// The maps of the published language branches of the pages whose types have a map property,
        /// those whose files hold more than an empty map.
        /// </summary>
        public override ProcessMapPage[] GetPageCollection()
        {
            var pages = new List<ProcessMapPage>();
            var definitionType = PageDefinitionType.Load(PropertyProcessMapType.FullName, AssemblyName);
            var criteria = new PropertyCriteriaCollection();
            foreach (PageType pageType in PageType.List().Where(t => t.Definitions.Any(d => d.Type == definitionType)))
            {
                criteria.Add(new PropertyCriteria { Name = "PageTypeID", Type = PropertyDataType.PageType, Condition = CompareCondition.Equal, Value = pageType.ID.ToString(CultureInfo.InvariantCulture) });
            }
            if (criteria.Count == 0)
            {
                return pages.ToArray();
            }
            var branches = DataFactory.Instance.FindPagesWithCriteria(PageReference.StartPage, criteria).SelectMany(p => DataFactory.Instance.GetLanguageBranches(p.PageLink));
            foreach (PageData branch in branches.Where(b => !b.PendingPublish))
            {
                foreach (PropertyData property in MapProperties(branch))
                {
                    var info = new FileInfo(Path.Combine(ProcessMapXmlDataPath, property.ToString()));
                    if (info.Extension == ".xml" && info.Exists && info.Length > 10)
                    {
                        pages.Add(new ProcessMapPage { Language = branch.LanguageBranch, PropertyName = property.Name, PageName = branch.PageName, FileName = info.Name, BreadCrumb = BreadCrumb(branch) });
                    }
                }
            }
            return pages.ToArray();
        }

        public override string[] GetAllLanguages()
        {
            return LanguageBranch.ListEnabled().Select(l => l.Culture.Name).ToArray();
        }

        /// <summary>
        /// The children of parent, the top level when it is null. File lists folders and files
        /// (GetFileContentLinks; the owner's page folder is among the roots); Page and ProcessMap list
        /// pages, through which maps are reached, in pageLanguage where they have it.
        /// </summary>
        public List<ContentLink> GetContentLinks(ContentLink parent, ContentLinkType type, ContentLink ownerContentLink, string pageLanguage, string uiLanguage)
        {
            if (type == ContentLinkType.File)
            {
                return GetFileContentLinks(parent, ownerContentLink, pageLanguage, uiLanguage);
            }
            var links = new List<ContentLink>();
            PageData parentPage = parent == null ? DataFactory.Instance.GetPage(PageReference.RootPage) : GetContent<PageData>(parent);
            if (parentPage != null)
            {
                foreach (PageData child in DataFactory.Instance.GetChildren(parentPage.PageLink))
                {
                    ContentLink link = CreateContentLink(InLanguage(child, pageLanguage), pageLanguage);
                    link.HasChildren = DataFactory.Instance.GetChildren(child.PageLink).Count > 0;
                    links.Add(link);
                }
            }
            return links;
        }

        /// <summary>
        /// The first content that the search finds, with its parents, or null. File: the folder or file
        /// that the search names, else the first that the search index finds (SearchEPiFile). Page: a
        /// page by id or name. ProcessMap, what map items link to: a map by its file name or text (Id
        /// the file, Title its text, Parent its page), else a file.
        /// </summary>
        public ContentLinkReference SearchForContent(string search, ContentLinkType type, ContentLink ownerContentLink, string language)
        {
            if (string.IsNullOrEmpty(search))
            {
                return null;
            }
            if (type == ContentLinkType.File)
            {
                return SearchEPiFile(search, ownerContentLink);
            }
            foreach (PageData page in DataFactory.Instance.FindPagesWithCriteria(PageReference.RootPage, new PropertyCriteriaCollection()).Select(p => InLanguage(p, language)))
            {
                if (type == ContentLinkType.Page)
                {
                    if (page.PageLink.ID.ToString(CultureInfo.InvariantCulture) == search || page.PageName.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        return Reference(page);
                    }
                    continue;
                }
                string map = MapProperties(page).Select(p => ((ProcessMapDataType)p.Value).Text).FirstOrDefault(v => v.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0);
                if (map != null)
                {
                    string text = map.Contains("|") ? map.Substring(map.IndexOf('|') + 1).Trim() : "";
                    return new ContentLinkReference { Id = ParseFilename(map), Title = text == "" ? ParseFilename(map) : text, Parent = Reference(page) };
                }
            }
            return type == ContentLinkType.Page ? null : SearchEPiFile(search, ownerContentLink);
        }

        /// <summary>
        /// The folders and files below parent; when it is null, the root folders, the owner's page folder among them.
        /// </summary>
        protected abstract List<ContentLink> GetFileContentLinks(ContentLink parent, ContentLink ownerContentLink, string pageLanguage, string uiLanguage);

        /// <summary>
        /// A link to the content, its URL in the language.
        /// </summary>
        protected abstract ContentLink CreateContentLink(IContent content, string language = null);

        /// <summary>
        /// The folder or file that the search string names, else the first that the search index finds, with its parent folders.
        /// </summary>
        protected abstract ContentLinkReference SearchEPiFile(string searchString, ContentLink ownerContentLink);

        /// <summary>
        /// The page that the link's Id names, as T; null when there is no link or no such page.
        /// </summary>
        protected T GetContent<T>(ContentLink contentLink) where T : class, IContent
        {
            int id;
            if (contentLink == null || !int.TryParse(contentLink.Id, out id))
            {
                return null;
            }
            try
            {
                return DataFactory.Instance.GetPage(new PageReference(id)) as T;
            }
            catch (PageNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// The text of /ProcessMapExtension/ContentLinks/{key} in the UI language (the current UI
        /// culture when empty), else the key.
        /// </summary>
        protected static string GetTranslatedString(string key, string uiLanguage)
        {
            CultureInfo culture = string.IsNullOrEmpty(uiLanguage) ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(uiLanguage);
            return LocalizationService.Current.GetStringByCulture("/ProcessMapExtension/ContentLinks/" + key, key, culture);
        }

        private IEnumerable<PropertyData> MapProperties(PageData page)
        {
            return page.Property.Where(p => PropertyProcessMapType.IsInstanceOfType(p) && !p.IsNull);
        }

        private static PageData InLanguage(PageData page, string language)
        {
            return string.IsNullOrEmpty(language) ? page : DataFactory.Instance.GetPage(new PageReference(page.PageLink.ID), new LanguageSelector(language)) ?? page;
        }

        /// <summary>
        /// The page with its ancestors below the root.
        /// </summary>
        private static ContentLinkReference Reference(PageData page)
        {
            bool top = PageReference.IsNullOrEmpty(page.ParentLink) || page.ParentLink == PageReference.RootPage;
            return new ContentLinkReference
            {
                Id = page.PageLink.ID.ToString(CultureInfo.InvariantCulture),
                Title = page.PageName,
                Parent = top ? null : Reference(InLanguage(DataFactory.Instance.GetPage(page.ParentLink), page.LanguageBranch))
            };
        }

        /// <summary>
        /// Names of the page's ancestors below the root, each followed by "/".
        /// </summary>
        private static string BreadCrumb(PageData page)
        {
            string crumb = "";
            for (PageReference link = page.ParentLink; !PageReference.IsNullOrEmpty(link) && link != PageReference.RootPage; )
            {
                PageData parent = InLanguage(DataFactory.Instance.GetPage(link), page.LanguageBranch);
                crumb = parent.PageName + "/" + crumb;
                link = parent.ParentLink;
            }
            return crumb;
        }
    }
}
