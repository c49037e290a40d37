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

        private static readonly object              InstanceLock = new object();
        private static          DataService         _instance;

        private Dictionary<int, PmPageTypes> _getProcessMapPagetypes;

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

        private static string GetBreadCrumb(PageReference parentReference, ILanguageSelector ils)
        {
            string breadCrumb = "";
            while (parentReference != PageReference.EmptyReference && parentReference != PageReference.RootPage)
            {
                PageData page = DataFactory.Instance.GetPage(parentReference, ils) ?? 
                    DataFactory.Instance.GetPage(parentReference);

                breadCrumb = page.PageName + "/" + breadCrumb; 

                parentReference = page.ParentLink;
            }
            return breadCrumb;
        }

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
                    return Settings.Instance.SiteUrl.AbsoluteUri + "/Extensions/ProcessMapExtension";
                }
            }
        }

        public override string LoadProcessMap(string identifier)
        {
            string result = null;

            DirectoryInfo pmDirInfo = new DirectoryInfo(ProcessMapXmlDataPath);
            FileInfo fileInfo = new FileInfo(pmDirInfo.FullName + "/" + ParseFilename(identifier));
            if (fileInfo.DirectoryName == pmDirInfo.FullName && fileInfo.Exists)
            {
                StreamReader reader = fileInfo.OpenText();
                result = reader.ReadToEnd();
                reader.Close();
            }

            return result;
        }

        public override string SaveProcessMap(string identifier, string xmlDefinition)
        {
            DirectoryInfo pmDirInfo = new DirectoryInfo(ProcessMapXmlDataPath);
            if (!pmDirInfo.Exists)
            {
                pmDirInfo.Create();
            }

            // Sanitize identify
            identifier = ParseFilename(identifier);

            // If the file in question is not an XML file, or it doesn't exist then a Guid to be inserted.
            if (identifier == null || !identifier.EndsWith(".xml"))
            {
                identifier = Guid.NewGuid() + ".xml";
                FileInfo fileInfo = new FileInfo(pmDirInfo.FullName + "/" + identifier);
                
                // Verify this file doesn't already exist, if it does, we'll need to create a new guid and try again.
                if (fileInfo.DirectoryName != pmDirInfo.FullName || fileInfo.Exists)
                    return SaveProcessMap(null, xmlDefinition);
            }

            // Identifier received or generated are fine and we can save the file to the system.
            FileInfo fileInfo2 = new FileInfo(pmDirInfo.FullName + "/" + identifier);
            if (fileInfo2.Exists)
            {
                fileInfo2.Delete();
            }

            StreamWriter writer = new StreamWriter(fileInfo2.Open(FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8);
            writer.Write(xmlDefinition);
            writer.Close();

            return identifier;
        }

        public override ProcessMapEditor.Data.V3.ProcessMapPage[] GetPageCollection()
        {
            var pageTypes = GetProcessMapPagetypes();
            if (pageTypes.Count == 0)
                return new ProcessMapEditor.Data.V3.ProcessMapPage[0];
            
            var resultList = new List<ProcessMapEditor.Data.V3.ProcessMapPage>();
            var critColl = new PropertyCriteriaCollection();
            foreach( PmPageTypes pageTypesValue in pageTypes.Values )
                critColl.Add(new PropertyCriteria{Condition = EPiServer.Filters.CompareCondition.Equal, Name = "PageTypeID", Type = PropertyDataType.PageType, Value = String.Format("{0}", pageTypesValue.PageTypeId), Required = false});

            PageDataCollection pdc = EPiServer.DataFactory.Instance.FindPagesWithCriteria(PageReference.StartPage, critColl);
            
            foreach( PageData pd in pdc )
            {
                PageDataCollection pd2 = EPiServer.DataFactory.Instance.GetLanguageBranches(pd.PageLink);
                foreach( PageData p in pd2 )
                {
                    if( p.PendingPublish || !pageTypes.ContainsKey( p.PageTypeID ) )
                        continue;
                    foreach( String pdName in pageTypes[p.PageTypeID].PageDefinitionNames)
                    {
                        PropertyData pda = p.Property[ pdName ];
                        String pds = pda != null ? pda.Value as String : null;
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

        public override ProcessMapImageData GetProcessMapImageData(string identifier)
        {
            identifier = ParseFilename(identifier).Trim();
            // Sometimes, we receive endless filename, don't know if it's realted to proxies or anything. Let's cut any directory information for now
            var lastIndexOf = identifier.LastIndexOf("/");
            if (lastIndexOf >= 0)
            {
                identifier = identifier.Substring(lastIndexOf + 1);
            }
            var pendingPath = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PendingPath;
            var pendingVirtualDir = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PendingVirtualDir;
            var publishedPath = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PublishedPath;
            var publishedVirtualDir = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PublishedVirtualDir;
            string path;
            string virtualDir;
            if (identifier.StartsWith("pending__"))
            {
                path = pendingPath;
                virtualDir = pendingVirtualDir;
                identifier = identifier.Replace("pending__", "");
            }
            else if (identifier.StartsWith("published__"))
            {
                path = publishedPath;
                virtualDir = publishedVirtualDir;
                identifier = identifier.Replace("published__", "");
            }
            else
            {
                // no override, assume view of published
                path = publishedPath;
                virtualDir = publishedVirtualDir;
            }
            if (string.IsNullOrEmpty(identifier))
            {
                return null;
            }
            var baseFilename = identifier.Substring(0, identifier.IndexOf(".xml"));
            var htmlFilename = baseFilename + ".html";
            var html = new FileInfo(path + "/" + htmlFilename);

            var pngFilename = baseFilename + ".png";
            var png = new FileInfo(path + "/" + pngFilename);
            ProcessMapImageData data;
            var pmXml = LoadProcessMap(identifier);

            if (string.IsNullOrEmpty(pmXml))
            {
                return null;
            }

            string mapHtml;

            if (!html.Exists || !png.Exists)
            {
                data = ServerDataFactory.Instance.CreateProcessMapImageData(pmXml);

                DirectoryInfo pmDirInfo = new DirectoryInfo(path);
                if (!pmDirInfo.Exists)
                {
                    pmDirInfo.Create();
                }

                if (data.Data != null)
                {
                    using (FileStream img = File.Create(path + "/" + pngFilename))
                    using (BinaryWriter imgBinary = new BinaryWriter(img))
                    {
                        imgBinary.Write(data.Data);
                        imgBinary.Flush();
                    }
                }
                else
                {
                    Log.Error("ProcessMapImageData.Data is null. Data couldn't be created");
                }

                using (FileStream file = File.Create(path + "/" + htmlFilename))
                using (StreamWriter html1 = new StreamWriter(file))
                {
                    html1.Write(data.Html);
                    html1.Flush();
                }

                mapHtml = data.Html;
            }
            else
            {
                // Non-static Html file content
                data = new ProcessMapImageData();
                mapHtml = File.ReadAllText(path + "/" + htmlFilename);
            }
            data.Html = mapHtml;
            data.ImageUrl = virtualDir + "/" + pngFilename;
            if (string.IsNullOrEmpty(data.AltText))
            {
                data.AltText = ProcessMapEditor.Data.V3.ProcessMapUtil.GetAltText(pmXml);
            }

            return data;
        }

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
        private Dictionary<int, PmPageTypes> GetProcessMapPagetypes()
        {
            if (_getProcessMapPagetypes == null)
            {
                if (ProcessMapPropertyType == null)
                {
                    return new Dictionary<int, PmPageTypes>();
                }
                Dictionary<int, PmPageTypes> dictionary = new Dictionary<int, PmPageTypes>();
                foreach (PageType pageType in PageType.List())
                {
                    foreach (PageDefinition pageDefinition in pageType.Definitions)
                    {
                        if (pageDefinition.Type.Name == ProcessMapPropertyType)
                        {
                            if (!dictionary.ContainsKey(pageType.ID))
                            {
                                dictionary.Add(pageType.ID, new PmPageTypes(pageType.ID));
                            }
                            PmPageTypes pageTypesObj = dictionary[pageType.ID];
                            pageTypesObj.PageDefinitionNames.Add(pageDefinition.Name);
                        }
                    }
                }
                _getProcessMapPagetypes = dictionary;
            }
            return _getProcessMapPagetypes;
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
                    var definitionType = PageDefinitionType.Load(propertyProcessMapType.FullName, "ProcessMap.EPiServer6");
                    _processMapPropertyType = definitionType == null ? null : definitionType.Name;
                }
                return _processMapPropertyType;
            }
        }
        #endregion

        #region PmPageTypes class

        private class PmPageTypes
        {
            private readonly List<string> _pdNames = new List<string>();

            public PmPageTypes(int id)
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
