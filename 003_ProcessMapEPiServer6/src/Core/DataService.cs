/*
 * Finds the CMS pages whose page types carry the process map property and whose value names an XML
 * file that exists in the data folder, for the process map editor; it also supplies the
 * extension's base URL and the names of the enabled languages. One lazily created instance caches
 * the property's definition type name and, from it, a map of page type ID to that type's process
 * map property names. GetPageCollection turns that map into search criteria, walks every language
 * branch of each page found, and builds each entry's breadcrumb by climbing parent links. Once the
 * map is built it is kept for the life of the instance.
 */
namespace ProcessMap.EPiServer6.Core
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using EPiServer;
    using EPiServer.Configuration;
    using EPiServer.Core;
    using EPiServer.DataAbstraction;
    using log4net;
    using Property;
    using Server;
    using Server.Common;

    #endregion

    /// <summary>
    /// A singleton service for loading and storing process map data.
    /// </summary>
    internal class DataService : EpiserverX.Common.EPiServerDataServiceBase
    {
        #region Fields

        private static readonly ILog Log = LogManager.GetLogger( typeof (DataService) );

        /// <summary>
        /// Guards the one-time creation of _instance in Instance.
        /// </summary>
        private static readonly object              InstanceLock = new object();
        private static          DataService         _instance;

        /// <summary>
        /// Page type ID to the names of its process map properties; null until
        /// GetProcessMapPagetypes first resolves the property type.
        /// </summary>
        private Dictionary<int, PmPageType> _processMapPageTypes;

        /// <summary>
        /// Definition type name of PropertyProcessMap; stays null while that type is not
        /// registered, so every access looks it up again.
        /// </summary>
        private string _processMapPropertyType;

        #endregion

        #region Public members

        /// <summary>
        /// Gets the instance of the DataService class.
        /// </summary>
        public static DataService Instance
        {
            [System.Diagnostics.DebuggerStepThrough]
            get
            {
                // The outer test skips the lock once the instance exists; the inner test stops a
                // second thread that waited on the lock from creating another one.
                if( _instance == null )
                {
                    lock( InstanceLock )
                    {
                        if( _instance == null )
                            _instance = new DataService();
                    }
                }
                return _instance;
            }
        }
        #endregion

        #region Private members

        /// <summary>
        /// Initializes a new instance of the DataService class.
        /// </summary>
        private DataService()
        {
        }

        /// <summary>
        /// Climbs from the given parent up to, but not including, the root, putting each page name
        /// in front with a trailing slash. For the chain Start, Products, Maps it gives "Maps/",
        /// then "Products/Maps/", then "Start/Products/Maps/". The result is empty when the parent
        /// is the root or empty.
        /// </summary>
        private static string GetBreadCrumb(PageReference parentReference, ILanguageSelector ils)
        {
            string breadCrumb = "";
            while (parentReference != PageReference.EmptyReference && parentReference != PageReference.RootPage)
            {
                // Falls back to the plain lookup when the lookup in the requested language branch
                // yields null.
                PageData page = DataFactory.Instance.GetPage(parentReference, ils) ?? 
                    DataFactory.Instance.GetPage(parentReference);

                breadCrumb = page.PageName + "/" + breadCrumb; 

                parentReference = page.ParentLink;
            }
            return breadCrumb;
        }

        /// <summary>
        /// With an absolute UI URL only its scheme and host are kept, so any port and path are
        /// dropped, and the extension path is resolved against that root. With a relative UI URL
        /// the site URL is used instead, with trailing slashes trimmed so exactly one slash joins
        /// it to the path.
        /// </summary>
        public override string ProcessMapBasePath
        {
            get
            {
                Uri epiUiBaseUri = Settings.Instance.UIUrl; 
                if (epiUiBaseUri.IsAbsoluteUri)
                {
                    Uri epiSiteBaseUri = new Uri(String.Format("{0}://{1}/", epiUiBaseUri.Scheme, epiUiBaseUri.Host));
                    Uri pmBaseUri;
                    Uri.TryCreate(epiSiteBaseUri, "/Extensions/ProcessmapExtension", out pmBaseUri);
                    return pmBaseUri.AbsoluteUri;
                }
                else
                {
                    return Settings.Instance.SiteUrl.AbsoluteUri.TrimEnd('/') + "/Extensions/ProcessMapExtension";
                }
            }
        }

        public override ProcessMapEditor.Data.V3.ProcessMapPage[] GetPageCollection()
        {
            var pageTypes = GetProcessMapPagetypes();
            // An empty map means the property type is not registered or no page type uses it;
            // returning here avoids a search with no criteria.
            if (pageTypes.Count == 0)
                return new ProcessMapEditor.Data.V3.ProcessMapPage[0];
            
            var resultList = new List<ProcessMapEditor.Data.V3.ProcessMapPage>();
            var critColl = new PropertyCriteriaCollection();
            // One criterion per page type with Required set to false, so a page of any of these
            // types matches.
            foreach( PmPageType pageTypesValue in pageTypes.Values )
                critColl.Add(new PropertyCriteria{Condition = EPiServer.Filters.CompareCondition.Equal, Name = "PageTypeID", Type = PropertyDataType.PageType, Value = String.Format("{0}", pageTypesValue.PageTypeId), Required = false});

            PageDataCollection pdc = EPiServer.DataFactory.Instance.FindPagesWithCriteria(PageReference.StartPage, critColl);
            
            foreach( PageData pd in pdc )
            {
                // Each language version is checked on its own, so a page in two languages can add
                // two entries.
                PageDataCollection languageBranches = EPiServer.DataFactory.Instance.GetLanguageBranches(pd.PageLink);
                foreach( PageData p in languageBranches )
                {
                    // Versions awaiting publish are skipped, and the key check keeps the indexer
                    // below from throwing for page types outside the map.
                    if( p.PendingPublish || !pageTypes.ContainsKey( p.PageTypeID ) )
                        continue;
                    // A page type can carry several process map properties, and each one that
                    // names a file gives its own entry.
                    foreach( String pdName in pageTypes[p.PageTypeID].PageDefinitionNames)
                    {
                        PropertyData pda = p.Property[ pdName ];
                        String pds = pda != null ? pda.Value as String : null;
                        // Only string values that contain ".xml" somewhere are taken as file
                        // references.
                        if( pds != null && pds.Contains( ".xml" ) )
                        {
                            var epiLangSelector = new LanguageSelector(p.LanguageBranch);
                            var pmp = new ProcessMapEditor.Data.V3.ProcessMapPage 
                            { 
                                Language = p.LanguageID,
                                PropertyName = pda.Name,
                                PageName = p.PageName,
                                FileName = ParseFilename( pds ),
                                BreadCrumb = GetBreadCrumb(p.ParentLink, epiLangSelector)
                            };
                            if( !String.IsNullOrEmpty( pmp.FileName ) )
                            {
                                DirectoryInfo pmDirInfo = new DirectoryInfo(ProcessMapXmlDataPath);
                                FileInfo fileInfo = new FileInfo(pmDirInfo.FullName + "/" + ParseFilename(pmp.FileName));
                                // Files of 10 bytes or less are treated as unused and left out of
                                // the result.
                                if (fileInfo.Exists && fileInfo.Length > 10)
                                {
                                    // Only show actual used files.
                                    resultList.Add(pmp);
                                }
                            }
                        }
                    }
                }
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// Returns the culture names of the enabled language branches in list order, in an array
        /// sized to their count.
        /// </summary>
        public override string[] GetAllLanguages()
        {
            LanguageBranchCollection lbc = LanguageBranch.ListEnabled();
            string[] strings = new string[lbc.Count];
            int index = 0;
            foreach (LanguageBranch lb in lbc)
            {
                strings[index++] = lb.Culture.Name;
            }
            return strings;
        }

        /// <summary>
        /// Gets the list of PageTypes that contains a ProcessMapPropertyType property.
        /// </summary>
        /// <returns></returns>
        private Dictionary<int, PmPageType> GetProcessMapPagetypes()
        {
            // The result is cached only after the property type resolves; while it is unresolved,
            // a fresh empty map is returned and the next call tries again.
            if (_processMapPageTypes == null)
            {
                if (ProcessMapPropertyType == null)
                {
                    return new Dictionary<int, PmPageType>();
                }
                Dictionary<int, PmPageType> dictionary = new Dictionary<int, PmPageType>();
                foreach (PageType pageType in PageType.List())
                {
                    foreach (PageDefinition pageDefinition in pageType.Definitions)
                    {
                        if (pageDefinition.Type.Name == ProcessMapPropertyType)
                        {
                            // Several matching definitions on one page type are gathered under a
                            // single entry.
                            if (!dictionary.ContainsKey(pageType.ID))
                            {
                                dictionary.Add(pageType.ID, new PmPageType(pageType.ID));
                            }
                            PmPageType pageTypesObj = dictionary[pageType.ID];
                            pageTypesObj.PageDefinitionNames.Add(pageDefinition.Name);
                        }
                    }
                }
                _processMapPageTypes = dictionary;
            }
            return _processMapPageTypes;
        }

        /// <summary>
        /// Gets the name of the page definition type for the PropertyProcessMap class.
        /// </summary>
        private string ProcessMapPropertyType
        {
            get
            {
                if (_processMapPropertyType == null)
                {
                    Type propertyProcessMapType = typeof (PropertyProcessMap);
                    // Looks the definition type up by the property class's full name and the
                    // assembly name "ProcessMap.EPiServer6"; a null result leaves the cache empty.
                    var definitionType = PageDefinitionType.Load(propertyProcessMapType.FullName, "ProcessMap.EPiServer6");
                    _processMapPropertyType = definitionType == null ? null : definitionType.Name;
                }
                return _processMapPropertyType;
            }
        }
        #endregion

        #region PmPageType class

        /// <summary>
        /// Pairs a page type ID with the names of its process map properties; only
        /// GetProcessMapPagetypes fills the list.
        /// </summary>
        private class PmPageType
        {
            private readonly List<string> _pdNames = new List<string>();

            public PmPageType(int id)
            {
                PageTypeId = id;
            }

            public int PageTypeId { get; private set; }

            public List<String> PageDefinitionNames
            {
                get
                {
                    return _pdNames;
                }
            }
        }

        #endregion
    }
}
