/*
 * Sets up the ProcessMap add-on when EPiServer starts: it configures log4net, keeps URLs
 * containing processmapimage.axd out of ASP.NET routing, sets the shared data service and paths,
 * copies resource files and attaches page and content event handlers. When a page is created or
 * saved, each modified PropertyProcessMap whose value names a "temp__" XML file has that file
 * renamed without the prefix. The property value is then rewritten as "file| keywords" using the
 * map's text. When a page is copied, the map XML is duplicated so the copy gets its own file. When
 * a page is deleted, map files are removed for all its language branches, versions and
 * descendants.
 */
#region Using statements

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Routing;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using log4net;
using log4net.Config;
using Meridium.License;
using ProcessMap.EPiServer7.Common.Config;
using ProcessMap.EPiServer7.Common.Core;
using ProcessMap.EPiServer7.Common.Plugins.ProcessMap;
using ProcessMap.EPiServer7.Core;
using ProcessMap.EPiServer7.Property;
using ProcessMap.EPiServerX.Common.Extensions;
using ProcessMapExtension = ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.Server;
using CoreDataService = ProcessMap.EPiServer7.Common.Core.DataService;
using SiteDataService = ProcessMap.EPiServer7.Core.DataService;

#endregion

namespace ProcessMap.EPiServer7.Plugins.ProcessMap
{
	/// <summary>
	/// The dependency makes EPiServer's InitializationModule initialize first, so
	/// DataFactory.Instance is ready when the handlers are attached.
	/// </summary>
	[ModuleDependency(typeof (InitializationModule))]
	[InitializableModule]
	public class ImprovedPluginStartup : IInitializableModule
	{
		/// <summary>
		/// Marks XML files not yet bound to a saved page; ReplaceTempFile strips it and
		/// RemoveOldTempFiles deletes such files once they are more than a day old.
		/// </summary>
		private const string TempFilePrefix = "temp__";
		private static readonly ILog Log = LogManager.GetLogger(typeof(ImprovedPluginStartup));
		/// <summary>
		/// Static so that every DeleteFiles call, from any instance, runs its group of deletes one
		/// at a time.
		/// </summary>
		private static readonly object FileLock = new object();
		/// <summary>
		/// Filled on first use by XmlDir and then kept for the module's lifetime.
		/// </summary>
		private DirectoryInfo _xmlDir;

		/// <summary>
		/// Configures logging, routes and data paths and connects to the page events.
		/// </summary>
		public void Initialize(InitializationEngine context)
		{
			// Initialize logger
			FileInfo fileInfo = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "/log4net.config");
			// Logging is configured only when log4net.config exists in the application base
			// directory; ConfigureAndWatch reapplies the file when it changes.
			if (fileInfo.Exists)
			{
				XmlConfigurator.ConfigureAndWatch(fileInfo);
			}
			
			Log.Debug("********** ProcessMap Plugin initializing **********");

			if (RouteTable.Routes != null)
			{
				// The route collection is shared by all requests, so the write lock is held while
				// it is modified.
				using (RouteTable.Routes.GetWriteLock())
				{
					// StopRoutingHandler makes routing ignore matching URLs such as
					// "a/processmapimage.axd/x"; inserting at index 0 makes it win over every
					// route registered earlier.
					var route = new Route("{*processmapimageaxd}", new StopRoutingHandler())
					{
						Constraints = new RouteValueDictionary(new { processmapimageaxd = @"(.*/)?processmapimage.axd(/.*)?" })
					};
					RouteTable.Routes.Insert(0, route);
				}
			}
			
			// The event handlers and XmlDir reach the data layer only through this shared
			// instance.
			CoreDataService.Instance = new SiteDataService();
                        Uri siteEPiUrl = Settings.Instance.SiteUrl;

                        // For a SiteUrl path of "/site" this gives "/site/", which is then mapped
                        // to a physical folder; HttpContext.Current must be non-null at this
                        // point.
                        ProcessMapExtension.BaseEPiUtil.ApplicationVirtualDir = Meridium.UriUtil.EnsureSlashAtEnd(siteEPiUrl.AbsolutePath);
                        ProcessMapExtension.BaseEPiUtil.ApplicationPath = HttpContext.Current.Server.MapPath(ProcessMapExtension.BaseEPiUtil.ApplicationVirtualDir);


                        // Only the scheme, host and extension directory are combined, so any port
                        // or path in SiteUrl is not part of this base path.
                        ProcessMapEditor.Data.DataFactory.ProcessMapBasePath =
                            siteEPiUrl.Scheme + Uri.SchemeDelimiter + siteEPiUrl.Host + EPiUtil.ProcessMapExtensionVirtualDir;


                        // The configured WebConfigXMLDataPath is used only if that directory
                        // exists; otherwise the folder under the extension's virtual directory is
                        // mapped.
                        ProcessMapExtension.BaseEPiUtil.XMLDataPath = Directory.Exists(ProcessMapExtension.BaseEPiUtil.WebConfigXMLDataPath)
                            ? ProcessMapExtension.BaseEPiUtil.WebConfigXMLDataPath
                            : HttpContext.Current.Server.MapPath(EPiUtil.ProcessMapExtensionVirtualDir +
                                                         "ProcessMapData/ProcessMap_XMLDefinitions");




			// Uninitialize detaches each handler attached here.
			DataFactory.Instance.CreatedPage += ProcessMap_OnCreatedPage;
			DataFactory.Instance.CreatingPage += ProcessMap_OnCreatingPage;
			DataFactory.Instance.DeletingPage += ProcessMap_OnDeletingPage;
			DataFactory.Instance.SavedPage += ProcessMap_OnSavedPage;
                        DataFactory.Instance.SavedContent += InstanceOnSavedContent;

                        // Missing template and image files are written; existing files are left as
                        // they are.
                        CopyResourceFiles();

		}
        /// <summary>
        /// Fires for any content, not just pages; the whole string value of each modified, non-null
        /// map property is passed to GetProcessMapImageData.
        /// </summary>
        private void InstanceOnSavedContent(object sender, ContentEventArgs contentEventArgs)
        {
            foreach (PropertyData pd in contentEventArgs.Content.Property)
            {
                var property = pd as PropertyProcessMap;
                if (property != null && property.IsModified && !property.IsNull)
                {
                    CoreDataService.Instance.GetProcessMapImageData(property.Value.ToString());
                }
            }
        }
		/// <summary>
		/// Disconnects from the page events.
		/// </summary>
		public void Uninitialize(InitializationEngine context)
		{
			DataFactory.Instance.DeletingPage -= ProcessMap_OnDeletingPage;
			DataFactory.Instance.CreatedPage -= ProcessMap_OnCreatedPage;
			DataFactory.Instance.CreatingPage -= ProcessMap_OnCreatingPage;
			DataFactory.Instance.SavedPage -= ProcessMap_OnSavedPage;
			DataFactory.Instance.SavedContent -= InstanceOnSavedContent;
		}

		/// <summary>
		/// Exceptions are logged as warnings and swallowed so a map problem does not fail the save.
		/// </summary>
		private void ProcessMap_OnSavedPage(object sender, PageEventArgs e)
		{
			Log.Debug("ProcessMap_OnSavedPage");
			try
			{
				if (e.Page != null)
				{
					ReplaceTempFile(e.Page);
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Error saving page", ex);
			}
		}

		/// <summary>
		/// Moves "temp__m1.xml" in XmlDir to "m1.xml" and returns "m1.xml"; Replace removes the
		/// prefix anywhere in the name, and MoveTo throws if the target already exists.
		/// </summary>
		private string ReplaceTempFile(string tempFileName)
		{
			string filename = Path.Combine(XmlDir.FullName, tempFileName);
			Log.Debug("Filename " + filename);

			FileInfo tempFile = new FileInfo(filename);

			string newFilename = tempFile.Name.Replace(TempFilePrefix, "");
			tempFile.MoveTo(XmlDir.FullName + "\\" + newFilename);
			Log.Debug("File moved to " + XmlDir.FullName + "\\" + newFilename);

			return newFilename;
		}

		private bool ReplaceTempFile(PropertyProcessMap pd)
		{
			// A null, empty or all-whitespace value leaves the property untouched and returns
			// false.
			string value = pd.Value == null ? null : pd.Value.ToString().Trim();

			if (!string.IsNullOrEmpty(value))
			{
				string propValue = value;
				if (value.StartsWith(TempFilePrefix))
				{
					Log.Debug("property: " + pd.Name + ", value: " + value);
					propValue = ReplaceTempFile(value);
				}
				// The value is rewritten whether or not the file was a temp file, e.g.
				// "temp__m1.xml" becomes "m1.xml| Start Review" when the map holds that text.
				pd.Value = GetKeyWordsFromMap(propValue);
				CoreDataService.Instance.GetProcessMapImageData(propValue);
				return true;
			}

			return false;
		}

		private bool ReplaceTempFile(PageData p)
		{
			// The |= makes the result true if any property was updated; a failure on one property
			// is logged and the loop continues.
			bool updatedMap = false;
			foreach (PropertyData pd in p.Property)
			{
				try
				{
					if (pd is PropertyProcessMap && pd.IsModified)
					{
						updatedMap |= ReplaceTempFile(pd as PropertyProcessMap);

					}
				}
				catch (Exception ex)
				{
					Log.Warn("Error saving page, parsing property " + pd.Name, ex);
				}
			}
			if (updatedMap)
			{
				// Leftover temp files are cleaned up only after at least one map property was
				// processed.
				RemoveOldTempFiles();
			}

			return updatedMap;
		}

		/// <summary>
		/// The map text becomes searchable keywords; "|" is stripped because it separates the file
		/// name from the keywords, e.g. text "A|B" gives "m1.xml| AB", and empty text gives just
		/// "m1.xml".
		/// </summary>
		private string GetKeyWordsFromMap(string xmlPath)
		{
			string mapData = CoreDataService.Instance.LoadProcessMap(xmlPath);
			string keywords = Drawer.GetMapText(mapData);
			if (keywords.Contains("|"))
			{
				keywords = keywords.Replace("|", "");
			}    
			return !String.IsNullOrEmpty(keywords) ? xmlPath + "| " + keywords : xmlPath;
		}

		private void RemoveOldTempFiles()
		{
			Log.Debug("Removing old files");
			FileInfo[] tempFiles = XmlDir.GetFiles(TempFilePrefix + "*.xml");
			// A file is deleted only when its creation time plus 24 hours is earlier than now.
			foreach (var info in tempFiles.Where(info => info.CreationTime.AddDays(1) < DateTime.Now))
			{
				Log.Debug("Deleting file: " + info.FullName);
				info.Delete();
			}
		}

		/// <summary>
		/// The path is read from CoreDataService.Instance on first access, so Initialize must have
		/// set that instance first.
		/// </summary>
		DirectoryInfo XmlDir
		{
                    get
                    {
                        if (_xmlDir == null)
                        {
                            _xmlDir = new DirectoryInfo(CoreDataService.Instance.ProcessMapXmlDataPath);
                            Log.Debug("XmlDir: " + _xmlDir);
                        }
                        return _xmlDir;
                    }	
		}

		public void Preload(string[] parameters)
		{
		}


		/// <summary>
		/// Uses the same temp-file and keyword handling as OnSavedPage, but failures are logged at
		/// Error level; they are still swallowed.
		/// </summary>
		private void ProcessMap_OnCreatingPage(object sender, PageEventArgs e)
		{
			Log.Debug("ProcessMap_OnCreatingPage");
			try
			{
				if (e.Page != null)
				{
					Log.Debug("ProcessMap_OnCreatingPage - e.Page != null");
					ReplaceTempFile(e.Page);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error creating page", ex);
			}

		}
		private void ProcessMap_OnCreatedPage(object sender, PageEventArgs e)
		{
			try{
				// A null Page is treated as a copy, so the new page is loaded again from PageLink.
				if (e.Page == null)
				{
					Log.Debug("ProcessMap_OnCreatedPage - e.Page == null, This page is most likely copied");
					PageData origPageData = DataFactory.Instance.GetPage(e.PageLink);
					int? propertyDefId = null;
					// Only page types that have a ProcessMap property are handled, and only the
					// first matching definition ID is used.
					PageDefinitionCollection definitionCollection = PageDefinition.List(origPageData.PageTypeID);
					if (IsProcessMapPageType(definitionCollection))
					{
						foreach (PageDefinition definition in definitionCollection)
						{

							if (definition.Type.Name.Equals(PropertyDefinition.Name))
							{
								propertyDefId = definition.ID;
								break;
							}
						}

						if (!propertyDefId.HasValue)
						{
							return;
						}

						PageData clone = origPageData.CreateWritableClone();
						string fileName;
						string keyWords;
						string newFileName;

						bool dirty = false;

						foreach (PropertyData pd in clone.Property)
						{
							if (pd.PageDefinitionID == propertyDefId.Value && pd.Value != null)
							{
								fileName = pd.Value.ToString();
								keyWords = "";

								// For "m1.xml| Start Review", fileName becomes "m1.xml" and
								// keyWords keeps its leading pipe: "| Start Review".
								if (fileName.Contains("|"))
								{
									keyWords = fileName.Substring(fileName.IndexOf("|"));
									fileName = fileName.Substring(0, fileName.IndexOf("|"));
								} 
								
											if (!string.IsNullOrEmpty(fileName) && fileName.ToLower().EndsWith(".xml"))
											{
												// The XML is loaded and saved under a new name
												// returned by SaveProcessMap, so the copied page no
												// longer points at the original's file.
												newFileName = CoreDataService.Instance.SaveProcessMap(null, CoreDataService.Instance.LoadProcessMap(fileName));
												pd.Value = newFileName + "| " + keyWords;

											   dirty = true;
											}
							}
						}

						// ForceCurrentVersion updates the existing version; the clone is published
						// again only if the original was published.
						if (dirty)
						{
							if (clone.CheckPublishedStatus(PagePublishedStatus.Published))
							{
								DataFactory.Instance.Save(clone, SaveAction.Publish | SaveAction.ForceCurrentVersion);
							}
							else
							{
								DataFactory.Instance.Save(clone, SaveAction.Save | SaveAction.ForceCurrentVersion);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error creating page", ex);
			}
		}

		private static void ProcessMap_OnDeletingPage(object sender, PageEventArgs e)
		{
			// Runs before deletion, while the page and its tree can still be loaded.
			ProcessMap_OnDeletingPage_Recursive(DataFactory.Instance.GetPage(e.PageLink));
		}

		/// <summary>
		/// Clears maps for every language branch and each stored version of it, then recurses
		/// through children, so the whole subtree is covered.
		/// </summary>
		private static void ProcessMap_OnDeletingPage_Recursive(PageData objPage)
                {
			PageDataCollection allLangPages = DataFactory.Instance.GetLanguageBranches(objPage.PageLink);
			foreach (PageData p in allLangPages)
                        {
                            DeleteMapsOnPage(p);
                            PageVersionCollection pageVersions = PageVersion.List(p.PageLink, p.LanguageBranch);
                            foreach(PageVersion version in pageVersions)
                            {
                                DeleteMapsOnPage(DataFactory.Instance.GetPage(version.ID));
                            }
                        }

			PageDataCollection children = DataFactory.Instance.GetChildren(objPage.PageLink);
			foreach (PageData child in children)
			{
				ProcessMap_OnDeletingPage_Recursive(child);
			}

                }
        private static void DeleteMapsOnPage(PageData page){
           
            // If the ProcessMap property type is not registered, nothing is deleted.
            if (PropertyDefinition == null)
            {
                return;
            }
            PageType pageType = PageType.Load(page.PageTypeID);

            PageDefinitionCollection definitionCollection = pageType.Definitions;
            // Only properties of the ProcessMap type with a non-empty string value are passed on.
            foreach (var definition in definitionCollection.Where(definition => definition.Type.Name.Equals(PropertyDefinition.Name)).Where(definition => page.Property[definition.Name] != null && !page.Property[definition.Name].ToString().Equals("")))
            {

                DeleteFiles(page.Property[definition.Name].ToString());
            }
        }
        private static void DeleteFiles(string xmlFile) {
           
            // Only names ending in ".xml" are handled; any value with text after the file name
            // returns without deleting.
            if(!xmlFile.EndsWith(".xml")) {
              
              return;
            }
            lock (FileLock) {
                // For "m1.xml" this removes m1.xml from the XML folder, and m1.png and m1.html
                // from both the pending and published folders.
                string baseName = xmlFile.Replace(".xml","");
                File.Delete(ProcessMapExtension.BaseEPiUtil.XMLDataPath + "\\" + xmlFile);
                File.Delete(ProcessMapExtension.BaseEPiUtil.PendingPath + "\\" + baseName + ".png");
                File.Delete(ProcessMapExtension.BaseEPiUtil.PendingPath + "\\" + baseName + ".html");
                File.Delete(ProcessMapExtension.BaseEPiUtil.PublishedPath + "\\" + baseName + ".png");
                File.Delete(ProcessMapExtension.BaseEPiUtil.PublishedPath + "\\" + baseName + ".html");
            }
                
        }

        /// <summary>
        /// Both target folders are created if missing; text resources are written as text and image
        /// resources as raw bytes.
        /// </summary>
        private static void CopyResourceFiles()
        {
            var templateDirectory = new DirectoryInfo(ProcessMapExtension.BaseEPiUtil.TemplateFolderPath);
            var imageDirectory = new DirectoryInfo(Path.Combine(ProcessMapExtension.BaseEPiUtil.TemplateFolderPath, "DocumentTypeImages"));

            if (!templateDirectory.Exists)
            {
                templateDirectory.Create();
            }

            if (!imageDirectory.Exists)
            {
                imageDirectory.Create();
            }
            Dictionary<string, string> files = ResourceUtil.GetSymbolResourceFiles();
            foreach (KeyValuePair<string, string> kvp in files)
            {
                
                // Entries with an empty name are skipped, and existing files are never
                // overwritten.
                if (string.IsNullOrEmpty(kvp.Key))
                {
                    continue;
                }

                var file = new FileInfo(templateDirectory + "\\" + kvp.Key);
                if (file.Exists) {
                    continue;
                }

                StreamWriter writer = file.CreateText();
                writer.Write(kvp.Value);
                writer.Flush();
                writer.Close();
                
            }
            Dictionary<string, byte[]> imageFiles = ResourceUtil.GetDocumentTypeImages();
            foreach (var kvp in imageFiles)
            {

                if (string.IsNullOrEmpty(kvp.Key))
                {
                    continue;
                }

                var file = new FileInfo(imageDirectory + "\\" + kvp.Key);
                if (file.Exists)
                {
                    continue;
                }

                FileStream writer = file.Create();
                writer.Write(kvp.Value, 0, kvp.Value.Length);
                writer.Flush();
                writer.Close();
            }
        }
        /// <summary>
        /// Loaded again on each access rather than cached.
        /// </summary>
        private static PageDefinitionType PropertyDefinition
        {
            get
            {
                return PageDefinitionType.Load(typeof(PropertyProcessMap).FullName, "ProcessMap.EPiServer7");
            }
        }
        /// <summary>
        /// True when any definition in the collection uses the ProcessMap property type.
        /// </summary>
        private static bool IsProcessMapPageType(PageDefinitionCollection pdc)
        {
            return pdc.Any(definition => definition.Type.Name.Equals(PropertyDefinition.Name));
        }
	}
}
