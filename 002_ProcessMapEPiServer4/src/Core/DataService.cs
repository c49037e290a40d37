/*
 * Stores process map XML files in a data folder, finds the pages whose properties point at those
 * files, and builds the image and HTML for a map from its XML. A single shared instance is created
 * on first use. GetPageCollection relies on GetProcessMapPagetypes, which caches which page types
 * hold process map properties and which property names they use. GetProcessMapImageData uses an
 * optional pending__ or published__ prefix to pick an output folder. It then loads the XML through
 * LoadProcessMap and renders a PNG and an HTML file. It keeps both files and reuses the stored
 * HTML on later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Filters;
using static EPiServer.Global;
using log4net;
using ProcessMap.EpiserverX;
using ProcessMap.EpiserverX.Common;
using ProcessMap.EPiServer4.Property;
using ProcessMap.EPiServerX.Common.Extensions;
using ProcessMapExtension = ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.Server;
using ProcessMap.Server.Common;
using ProcessMapEditor.Data;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.EPiServer4.Core
{
	internal class DataService : EPiServerDataServiceBase
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(DataService));
		/// <summary>
		/// Set once by Instance; the lock object guards its creation.
		/// </summary>
		private static DataService _instance;
		private static readonly Object InstanceLock = new Object();


		/// <summary>
		///  Data collector for the properties
		/// </summary>
		private Dictionary<Int32, PmPageType> _processMapPageTypes;

		/// <summary>
		/// Groups, for one page type ID, the names of its page definitions that use the process map
		/// property type; a page type with two such properties gets one entry holding two names.
		/// </summary>
		private class PmPageType{

			private readonly List<String> _pdNames = new List<String>();

			public PmPageType(Int32 id)
			{
				PageTypeId = id;
			}
			
			public Int32 PageTypeId { get; private set; }

			
			public List<String> PageDefinitionNames { get { return _pdNames; }}
		}

        private string _processMapPropertyType;

		/// <summary>
		/// The second null check inside the lock stops two threads that both passed the first check
		/// from each creating an instance.
		/// </summary>
		public static DataService Instance
		{
			[DebuggerStepThrough]
			get
			{
				if (_instance == null)
					lock (InstanceLock)
						if (_instance == null)
							_instance = new DataService();
				return _instance;
			}
		}

		private DataService()
		{
		}

		/// <summary>
		/// Walks upward from the parent until an empty reference or the root page, putting each
		/// page name in front with a trailing slash; parents "Home" then "Products" below the root
		/// give "Home/Products/", and the root name is never included.
		/// </summary>
		private static string GetBreadCrumb(PageReference parentReference, string languageBranch)
		{
			string breadCrumb = "";
			PageData currentPage = null;

			while (parentReference != PageReference.EmptyReference && parentReference != EPConfig.RootPage)
			{
				currentPage = null;
				PageDataCollection pdc = EPDataFactory.GetLanguageBranches(parentReference);
				foreach (PageData pd in pdc)
				{
					if (pd.LanguageBranch.Equals(languageBranch))
					{
						// Takes the version in the requested language branch when the page has
						// one.
						currentPage = EPDataFactory.GetPage(parentReference, new LanguageSelector(languageBranch));
					}
				}
					
				// No branch matched the requested language, so the page is read without a language
				// selector.
				if (currentPage == null)
				{
					currentPage = EPDataFactory.GetPage(parentReference);
				}
				
				breadCrumb = currentPage.PageName + "/" + breadCrumb;
				parentReference = currentPage.ParentLink;
			}
			
			return breadCrumb;
		}


		public override String ProcessMapBasePath
		{
			get { return EPConfig.HostUrl + "/Extensions/ProcessMapExtension"; }
		}


		/// <summary>
		/// Returns null when the file is missing or when the resolved file's directory is not
		/// exactly the data folder. For example, an identifier still holding a subfolder or parent
		/// segment resolves elsewhere and reads nothing.
		/// </summary>
		public override String LoadProcessMap(String identifier)
		{
			string xmlDefinition = null;
			DirectoryInfo dir = new DirectoryInfo(ProcessMapXmlDataPath);
			identifier = ParseFilename(identifier);
			FileInfo fileInfo = new FileInfo(dir.FullName + "/" + identifier);
			if (fileInfo.DirectoryName == dir.FullName && fileInfo.Exists)
			{
				StreamReader reader = fileInfo.OpenText();
				xmlDefinition = reader.ReadToEnd();
				reader.Close();
			}

			return xmlDefinition;
		}



		/// <summary>
		/// Returns the file name actually written, which callers must keep. A null identifier or
		/// one not ending in ".xml" gets a new GUID name. An existing file is deleted and recreated
		/// as UTF-8, so its old content is fully replaced.
		/// </summary>
		public override String SaveProcessMap(String identifier, String xmlDefinition)
		{
			DirectoryInfo dir = new DirectoryInfo(ProcessMapXmlDataPath);
			if (!dir.Exists)
				dir.Create();

			identifier = ParseFilename(identifier);
			if (identifier == null || !identifier.EndsWith(".xml"))
			{
				// generate new filename
				identifier = Guid.NewGuid() + ".xml";
				FileInfo fileInfo = new FileInfo(dir.FullName + "/" + identifier);
				if (fileInfo.DirectoryName != dir.FullName || fileInfo.Exists)
				{
					// Calls itself with null, which draws another GUID, until a name resolves
					// inside the folder and is not taken.
					return SaveProcessMap(null, xmlDefinition); // try again
				}
			}

			FileInfo existingFileInfo = new FileInfo(dir.FullName + "/" + identifier);
			if (existingFileInfo.Exists)
				existingFileInfo.Delete();


			StreamWriter writer = new StreamWriter(existingFileInfo.Open(FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8);
			writer.Write(xmlDefinition);
			writer.Close();

			return identifier;
		}



		/// <summary>
		/// Lists one entry per published language version and process map property whose value
		/// names an XML file that exists in the data folder and is longer than 10 bytes.
		/// </summary>
		public override ProcessMapPage[] GetPageCollection()
        {
			var pmPageTypes = GetProcessMapPagetypes();

			// No page type uses the process map property, or the property type is not registered.
			if (pmPageTypes.Count == 0)
				return new ProcessMapPage[0];

			var retVal = new List<ProcessMapPage>();
			var criteria = new PropertyCriteriaCollection();

			foreach (var pmPageType in pmPageTypes.Values)
			{
				// Every criterion is non-required, so a page of any one of the process map page
				// types matches.
				criteria.Add(new PropertyCriteria()
				{
					Condition = CompareCondition.Equal,
					Name = "PageTypeID",
					Type = PropertyDataType.PageType,
					Value = string.Format("{0}", pmPageType.PageTypeId),
					Required = false
				});
			}

            var result = EPDataFactory.FindPagesWithCriteria(EPConfig.StartPage, criteria);
			
            foreach (PageData pageData in result)
			{
                var pageLanguages = EPDataFactory.GetLanguageBranches(pageData.PageLink);
				foreach (PageData pageLanguageData in pageLanguages)
				{
					if (!pageLanguageData.PendingPublish)
					{
						// A language version whose page type is not in the map has no process map
						// properties to read.
						if ( ! pmPageTypes.ContainsKey(pageLanguageData.PageTypeID) ) continue;
						foreach (var pdName in pmPageTypes[pageLanguageData.PageTypeID].PageDefinitionNames)
						{
							var propertyData = pageLanguageData.Property[pdName];
							var propertyValue = propertyData?.Value as String;
							// Stored values look like "abc.xml| Title", so only values naming an
							// XML file are listed.
							if (propertyValue != null && propertyValue.Contains(".xml"))
							{
								ProcessMapPage pmp = new ProcessMapPage
								{
									Language = pageLanguageData.LanguageID,
									PropertyName = propertyData.Name,
									PageName = pageLanguageData.PageName,
                                    FileName = ParseFilename(propertyValue),
                                    BreadCrumb = GetBreadCrumb(pageLanguageData.ParentLink, pageLanguageData.LanguageBranch)
								};

								if (string.IsNullOrEmpty(pmp.FileName)) continue;

								DirectoryInfo dir = new DirectoryInfo(ProcessMapXmlDataPath);
                                FileInfo fileInfo = new FileInfo(dir.FullName + "/" + ParseFilename(pmp.FileName));
								// A file of 10 bytes or less is treated as holding no map and is
								// not listed.
								if (!fileInfo.Exists || fileInfo.Length <= 10) continue;

                                retVal.Add(pmp);
							}
						}
                    }
                }
			}
			
            return retVal.ToArray();
		}

        /// <summary>
        /// Returns null when the identifier names no ".xml" file or its XML is missing or empty.
        /// </summary>
        public override ProcessMapImageData GetProcessMapImageData(String identifier)
        {
            identifier = ParseFilename(identifier);
            //remove the path of the file, if prefixed by the correct part
			var pathDelimiterIndex = identifier.LastIndexOf("/");
			if (pathDelimiterIndex >= 0)
			{
                identifier = identifier.Substring(pathDelimiterIndex + 1);
            }
			
            //Get the correct file path
			string processMapPath;
			string virtualDirectory;
			// The prefix picks the pending or published folder and is then removed; an identifier
			// without a prefix uses the published folder.
			if (identifier.StartsWith("pending__"))
			{
				processMapPath = ProcessMapExtension.BaseEPiUtil.PendingPath;
				virtualDirectory = ProcessMapExtension.BaseEPiUtil.PendingVirtualDir;
				identifier = identifier.Replace("pending__", "");
			}
			else if (identifier.StartsWith("published__"))
			{
				processMapPath = ProcessMapExtension.BaseEPiUtil.PublishedPath;
				virtualDirectory = ProcessMapExtension.BaseEPiUtil.PublishedVirtualDir;
				identifier = identifier.Replace("published__", "");
            }
            else
			{
				processMapPath = ProcessMapExtension.BaseEPiUtil.PublishedPath;
				virtualDirectory = ProcessMapExtension.BaseEPiUtil.PublishedVirtualDir;
			}
            if (!identifier.Contains(".xml"))
                return null;
            //build the file names
            String namePrefix = identifier.Substring(0, identifier.IndexOf(".xml"));
			var htmlFileName = namePrefix + ".html";
			var htmlFileInfo = new FileInfo(processMapPath + "/" + htmlFileName);
			String imageFileName = namePrefix + ".png";
			var imageFileInfo = new FileInfo(processMapPath + "/" + imageFileName);

			ProcessMapImageData pmid;

			// Loads from the data folder with the prefix already removed, so pending and published
			// renderings share one XML file.
			var pmXml = LoadProcessMap(identifier);
			if (string.IsNullOrEmpty(pmXml))
				return null;
			
			String html;
			// Both files are regenerated when either is missing. Otherwise the stored HTML is
			// reused and the returned object carries no image bytes.
			if (!htmlFileInfo.Exists || !imageFileInfo.Exists)
            {
				pmid = ServerDataFactory.Instance.CreateProcessMapImageData(pmXml);
				
				var dir = new DirectoryInfo(processMapPath);
				if (!dir.Exists) dir.Create();

				// Without image bytes no PNG is written but the HTML still is, so the next call
				// finds the PNG missing and renders again.
				if (pmid.Data != null)
				{
					using (FileStream fs = File.Create(processMapPath + "/" + imageFileName))
					{
						using (BinaryWriter writer = new BinaryWriter(fs))
						{
                            writer.Write(pmid.Data);
							writer.Flush();
                        }
                    }
				}
				else
				{
					Log.Error("ProcessMapImageData.Data is null. Data couldn't be created");
                }
				
                using (FileStream fs = File.Create(processMapPath + "/" + htmlFileName))
				{
					using (var writer = new StreamWriter(fs))
					{
						writer.Write(pmid.Html);
						writer.Flush();
						
					}
				}

				html = pmid.Html;
			}
			else
			{
				pmid = new ProcessMapImageData();
				html = File.ReadAllText(processMapPath + "/" + htmlFileName);
            }
            
            pmid.Html = html;
			// The image URL points at the virtual directory that matches the folder chosen from
			// the prefix.
			pmid.ImageUrl = virtualDirectory + "/" + imageFileName;
            if ( string.IsNullOrEmpty(pmid.AltText))
            {
                // Alt text is taken from the XML only when rendering did not supply one, which
                // includes every call that reuses stored files.
                pmid.AltText = ProcessMapUtil.GetAltText(pmXml);
            }

            return pmid;
        }
        
        
		
        
        /// <summary>
        /// Returns the language IDs in the order the branch list yields them.
        /// </summary>
        public override String[] GetAllLanguages()
		{
			LanguageBranchCollection lbc = LanguageBranch.List(true);
			String[] langs = new String[lbc.Count];
			int index = 0;
			foreach (LanguageBranch lb in lbc)
			{
				langs[index++] = lb.LanguageID;
			}
			return langs;
		}
        

		/// <summary>
		/// Built on the first call after the property type is found and cached for the instance's
		/// lifetime, so page types changed later are not seen. When the property type is unknown a
		/// fresh empty dictionary is returned without caching, so later calls try again.
		/// </summary>
		private Dictionary<Int32, PmPageType> GetProcessMapPagetypes()
		{
			if (_processMapPageTypes == null)
			{
				if (ProcessMapPropertyType == null)
				{
					return new Dictionary<Int32, PmPageType>();
				}

				var dic = new Dictionary<Int32, PmPageType>();

				foreach (PageType pageType in PageType.List())
				{
					foreach (PageDefinition pageDefinition in pageType.Definitions)
					{
						if (pageDefinition.Type.Name == ProcessMapPropertyType)
						{
							if (!dic.ContainsKey(pageType.ID))
							{
								dic.Add(pageType.ID, new PmPageType(pageType.ID));
							}

							var pmPageType = dic[pageType.ID];
							pmPageType.PageDefinitionNames.Add(pageDefinition.Name);
						}
					}
				}

				_processMapPageTypes = dic;
			}

			return _processMapPageTypes;
		}
        
        
        
		/// <summary>
		/// Name of the page definition type registered for PropertyProcessMap in this assembly; a
		/// failed lookup leaves the field null, so each later access looks it up again.
		/// </summary>
		private string ProcessMapPropertyType
		{
			get
			{
				if (_processMapPropertyType == null)
				{
					var propertyDefinition = PageDefinitionType.Load(typeof(PropertyProcessMap).FullName, "ProcessMap.EPiServer4");
					_processMapPropertyType = propertyDefinition?.Name;
				}

				return _processMapPropertyType;
			}
		}
    }
}
