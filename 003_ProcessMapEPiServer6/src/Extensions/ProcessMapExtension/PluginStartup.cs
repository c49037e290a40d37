/*
 * Hooks process map file handling into the EPiServer page life cycle. Initialize fixes the
 * application and data paths, subscribes to the page creating, created, saving and deleting
 * events, and writes bundled template resources to disk. When a page is created or saved, any
 * process map property whose value starts with "temp__" has its file renamed without the prefix
 * and its value rewritten as the file name plus the map's text. A page created with no page object
 * in the event is treated as a copy and given its own duplicate map files. Deleting a page removes
 * the map, image and HTML files of every language branch, version and descendant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using ProcessMap.Server;
using ProcessMap.Server.Common;
using ProcessMap.EPiServer6.Core;
using log4net;
using Beldavia;
using ProcessMap.EPiServer6.Property;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer;
using ProcessMap.Server.Configuration;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using EPiServer.Configuration;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;

namespace ProcessMap.EPiServer6.Extensions.ProcessMapExtension
{
	[Obsolete("This handler is not used anymore. Configuration can be safely removed from web.config")]
	public class PluginStartup : IHttpModule
	{
		public void Init(HttpApplication objApp)
		{
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The dependency makes this module run after InitializationModule, so Settings and DataFactory
	/// are in place when Initialize runs.
	/// </summary>
	[ModuleDependency(typeof(InitializationModule))]
	[InitializableModule]
	public class ImprovedPluginStartup : IInitializableModule
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ImprovedPluginStartup));
		/// <summary>
		/// Serialises the deletion of a map's group of files in DeleteFiles across threads.
		/// </summary>
		private static readonly object FileLock = new object();

		/// <summary>
		/// Must equal the prefix the edit control gives its working copy, since the create and save
		/// handlers act only on values starting with it.
		/// </summary>
		private const string TempFilePrefix = "temp__";
		/// <summary>
		/// Filled lazily by XmlDir and reused afterwards.
		/// </summary>
		DirectoryInfo _xmlDir;

		public void Initialize(InitializationEngine context)
		{
			var currentSiteUrl = Settings.Instance.SiteUrl;

			// The virtual directory is set first because ApplicationPath is mapped from it; a site
			// path "/site" becomes "/site/".
			BaseEPiUtil.ApplicationVirtualDir = UriUtil.EnsureSlashAtEnd(currentSiteUrl.AbsolutePath);
			BaseEPiUtil.ApplicationPath = HttpContext.Current.Server.MapPath(BaseEPiUtil.ApplicationVirtualDir);
			ProcessMapEditor.Data.DataFactory.ProcessMapBasePath = currentSiteUrl.Scheme + Uri.SchemeDelimiter + currentSiteUrl.Host + BaseEPiUtil.ProcessMapExtensionVirtualDir;

			// The configured data path is used only if that directory exists; otherwise the
			// default folder under the extension's virtual directory is mapped.
			BaseEPiUtil.XMLDataPath = (Directory.Exists(BaseEPiUtil.WebConfigXMLDataPath) ? BaseEPiUtil.WebConfigXMLDataPath : HttpContext.Current.Server.MapPath(BaseEPiUtil.ProcessMapExtensionVirtualDir + "ProcessMapData/ProcessMap_XMLDefinitions"));

			DataFactory.Instance.CreatedPage += ProcessMap_OnCreatedPage;
			DataFactory.Instance.CreatingPage += ProcessMap_OnCreatingPage;
			DataFactory.Instance.DeletingPage += ProcessMap_OnDeletingPage;
			DataFactory.Instance.SavingPage += ProcessMap_OnSavingPage;
			CopyResourceFiles();
		}

		/// <summary>
		/// Detaches the same four handlers that Initialize attached.
		/// </summary>
		public void Uninitialize(InitializationEngine context)
		{
			DataFactory.Instance.DeletingPage -= ProcessMap_OnDeletingPage;
			DataFactory.Instance.CreatedPage -= ProcessMap_OnCreatedPage;
			DataFactory.Instance.CreatingPage -= ProcessMap_OnCreatingPage;
			DataFactory.Instance.SavingPage -= ProcessMap_OnSavingPage;
		}

		private void ProcessMap_OnSavingPage(object sender, PageEventArgs e)
		{
			Log.Debug("ProcessMap_OnSavingPage");
			// Failures are only logged, so a broken map file does not stop the page save.
			try
			{
				if(e.Page != null)
				{
					ReplaceTempFile(e.Page);
				}
			}
			catch(Exception exc)
			{
				Log.Warn("Error saving page", exc);
			}
		}

		/// <summary>
		/// Renames a working copy in the data folder to its name with every "temp__" removed, e.g.
		/// "temp__abc.xml" becomes "abc.xml", and returns that name. A name that resolves outside
		/// the folder throws before anything moves, and MoveTo throws if the target name already
		/// exists.
		/// </summary>
		private string ReplaceTempFile(string tempFileName)
		{
			var path = Path.Combine(XmlDir.FullName, tempFileName);
			Log.Debug("Filename " + path);
			if(!IsInsideFolder(XmlDir.FullName, path))
			{
				throw new ArgumentException("File name is outside the process map data folder: " + tempFileName);
			}

			var file = new FileInfo(path);

			var tempFileNameWithoutPrefix = file.Name.Replace(TempFilePrefix, "");
			file.MoveTo(XmlDir.FullName + @"\" + tempFileNameWithoutPrefix);
			Log.Debug("File moved to " + XmlDir.FullName + @"\" + tempFileNameWithoutPrefix);
			return tempFileNameWithoutPrefix;
		}

		private bool ReplaceTempFile(PropertyData pd)
		{
			// Only properties whose value type matches the registered process map property type
			// are considered.
			if(pd.PropertyValueType.ToString() == PropertyDefinition.TypeName.ToString())
			{
				// Trimming means a value of only spaces counts as empty and is left as it is.
				string tempFileName = pd.Value == null ? null : pd.Value.ToString().Trim();
				if(!string.IsNullOrEmpty(tempFileName) && tempFileName.StartsWith(TempFilePrefix))
				{
					Log.Debug("property: " + pd.Name + ", value: " + tempFileName);
					var fileNameWithoutPrefix = ReplaceTempFile(tempFileName);
					// The stored value becomes the final file name followed by the map's
					// searchable text.
					pd.Value = GetKeyWordsFromMap(fileNameWithoutPrefix);

					return true;
				}
			}
			return false;
		}

		private bool ReplaceTempFile(PageData p)
		{
			var wasTempFileReplaced = false;
			// Each property has its own try, so one failing property does not stop the rest from
			// being processed.
			foreach(PropertyData pd in p.Property)
			{
				try
				{
					if(ReplaceTempFile(pd))
					{
						wasTempFileReplaced = true;
					}
				}
				catch(Exception exc)
				{
					Log.Warn("Error saving page, parsing property " + pd.Name, exc);
				}
			}

			// Stale working copies are cleaned up only after at least one replacement.
			if(wasTempFileReplaced)
			{
				RemoveOldTempFiles();
			}

			return wasTempFileReplaced;
		}

		/// <summary>
		/// Builds the stored value "file| text". Any "|" is stripped from the map text so that
		/// cutting at the first "|" gives back the file name; e.g. "abc.xml" with text "Start|End"
		/// gives "abc.xml| StartEnd", and empty text leaves just "abc.xml".
		/// </summary>
		private string GetKeyWordsFromMap(string xmlPath)
		{
			var map = DataService.Instance.LoadProcessMap(xmlPath);
			var mapText = Drawer.GetMapText(map);
			if(mapText.Contains("|"))
			{
				mapText = mapText.Replace("|", "");
			}
			if(!string.IsNullOrEmpty(mapText))
			{
				return xmlPath + "| " + mapText;
			}

			return xmlPath;
		}

		private void RemoveOldTempFiles()
		{
			Log.Debug("Removing old files");

			var files = XmlDir.GetFiles(TempFilePrefix + "*.xml");
			// Only working copies created more than one day ago are deleted; more recent ones are
			// kept.
			foreach(var file in files.Where(info => info.CreationTime.AddDays(1) < DateTime.Now))
			{
				Log.Debug("Deleting file: " + file.FullName);
				file.Delete();
			}
		}

		private DirectoryInfo XmlDir
		{
			get
			{
				if(_xmlDir == null)
				{
					_xmlDir = new DirectoryInfo(DataService.Instance.ProcessMapXmlDataPath);
					Log.Debug("XmlDir: " + _xmlDir);
				}

				return _xmlDir;
			}
		}

		public void Preload(string[] parameters)
		{

		}

		private void ProcessMap_OnCreatingPage(object sender, PageEventArgs e)
		{
			Log.Debug("ProcessMap_OnCreatingPage");
			try
			{
				if(e.Page != null)
				{
					Log.Debug("ProcessMap_OnCreatingPage - e.Page != null");

					ReplaceTempFile(e.Page);
				}
			}
			catch(Exception exc)
			{
				Log.Error("Error creating page", exc);
			}
		}

		/// <summary>
		/// Replace the map files with new files if the page was copied
		/// Otherwise changes to one page would affect other pages
		/// </summary>
		private void ProcessMap_OnCreatedPage(object sender, PageEventArgs e)
		{
			try
			{
				// The page is reloaded from its link because the event carries no page object.
				if(e.Page == null)
				{
					// A null Page is taken as a copy. The copy still points at the source page's
					// map files, so each map is duplicated and the copy is saved onto its current version.
					Log.Debug("ProcessMap_OnCreatedPage - e.Page == null, This page is most likely copied");
					var newPage = DataFactory.Instance.GetPage(e.PageLink);

					int? pageDefinitionId = null;

					// Finds the definition ID of the process map property on the page type; if
					// there is none, the copy needs no work.
					PageDefinitionCollection pageDefinitions = PageDefinition.List(newPage.PageTypeID);
					if(IsProcessMapPageType(pageDefinitions))
					{
						foreach(var definition in pageDefinitions)
						{
							if(definition.Type.Name == PropertyDefinition.Name)
							{
								pageDefinitionId = definition.ID;
								break;
							}
						}
					}

					if(!pageDefinitionId.HasValue) //no process map definition on page
					{
						return;
					}

					// Loaded pages are read-only, so a writable clone is needed before values can
					// change.
					newPage = newPage.CreateWritableClone();

					bool setNewValue = false;
					foreach(PropertyData pd in newPage.Property)
					{
						if(pd.PageDefinitionID == pageDefinitionId && pageDefinitionId != null && pd.Value != null)
						{
							//If the current property is a process map property and the value is not empty
							//Copy the process map file to a new file

							string fileName = pd.Value.ToString();
							string mapText = "";

							// E.g. "map.xml| Step A" splits into file "map.xml" and mapText "|
							// Step A".
							if(fileName.Contains("|"))
							{
								// mapText keeps everything from the first "|" on and is appended
								// after the new file name.
								mapText = fileName.Substring(fileName.IndexOf("|"));
								fileName = fileName.Substring(0, fileName.IndexOf("|"));
							}

							// Only values naming an .xml file, in any case, are duplicated; other
							// values stay as they are.
							if(!string.IsNullOrEmpty(fileName) && fileName.ToLower().EndsWith(".xml"))
							{
								// Loads the source map and saves it under a new name from
								// SaveProcessMap, so the copy no longer shares a file with the
								// original.
								var newFileName = DataService.Instance.SaveProcessMap(null, DataService.Instance.LoadProcessMap(fileName));
								pd.Value = newFileName + mapText;

								setNewValue = true;
							}
						}
					}

					if(setNewValue)
					{
						// A published copy is published again, otherwise only saved;
						// ForceCurrentVersion writes over the current version instead of adding a
						// new one.
						if(newPage.CheckPublishedStatus(PagePublishedStatus.Published))
						{
							DataFactory.Instance.Save(newPage, EPiServer.DataAccess.SaveAction.Publish | EPiServer.DataAccess.SaveAction.ForceCurrentVersion);
						}
						else
						{
							DataFactory.Instance.Save(newPage, EPiServer.DataAccess.SaveAction.Save | EPiServer.DataAccess.SaveAction.ForceCurrentVersion);
						}
					}
				}
			}
			catch(Exception exc)
			{
				Log.Error("Error creating page", exc);
			}
		}

		private static void ProcessMap_OnDeletingPage(object sender, PageEventArgs e)
		{
			ProcessMap_OnDeletingPage_Recursive(DataFactory.Instance.GetPage(e.PageLink));
		}

		/// <summary>
		/// For each language branch, maps on the branch and on every stored version are deleted.
		/// Children are then handled the same way, depth first.
		/// </summary>
		private static void ProcessMap_OnDeletingPage_Recursive(PageData objPage)
		{
			var pages = DataFactory.Instance.GetLanguageBranches(objPage.PageLink);

			foreach(PageData p in pages)
			{
				DeleteMapsOnPage(p);

				//Get all page versions
				var pageVersions = PageVersion.List(p.PageLink, p.LanguageBranch);
				foreach(var pv in pageVersions)
				{
					DeleteMapsOnPage(DataFactory.Instance.GetPage(pv.ID));
				}
			}

			var children = DataFactory.Instance.GetChildren(objPage.PageLink);

			foreach(PageData child in children)
			{
				ProcessMap_OnDeletingPage_Recursive(child);
			}
		}

		private static void DeleteMapsOnPage(PageData page)
		{
			// Without the registered property type there is nothing to match, so nothing is
			// deleted.
			if(PropertyDefinition == null)
			{
				return;
			}
			var pageDef = PageType.Load(page.PageTypeID);

			// Selects only process map properties whose value is non-empty.
			var props = pageDef.Definitions
					.Where(definition => definition.Type.Name == PropertyDefinition.Name)
					.Where(definition => page.Property[definition.Name] != null && page.Property[definition.Name].ToString() != "");

			foreach(var prop in props)
			{
				DeleteFiles(page.Property[prop.Name].ToString());
			}
		}

		/// <summary>
		/// Deletes a map's XML and its PNG and HTML renderings in the pending and published
		/// folders. The "| text" suffix is cut off first, and only names ending in ".xml" continue;
		/// e.g. "abc.xml| Start" deletes abc.xml, then abc.png and abc.html in both folders. A name
		/// that resolves outside any of the three folders is only logged.
		/// </summary>
		private static void DeleteFiles(string xmlFile)
		{
			if(xmlFile.Contains("|"))
			{
				xmlFile = xmlFile.Substring(0, xmlFile.IndexOf("|"));
			}
			if(!xmlFile.EndsWith(".xml"))
			{
				return;
			}
			var fileNameToCheck = xmlFile.Replace(".xml", "");
			if(!IsInsideFolder(BaseEPiUtil.XMLDataPath, BaseEPiUtil.XMLDataPath + @"\" + xmlFile)
				|| !IsInsideFolder(BaseEPiUtil.PendingPath, BaseEPiUtil.PendingPath + @"\" + fileNameToCheck + ".png")
				|| !IsInsideFolder(BaseEPiUtil.PublishedPath, BaseEPiUtil.PublishedPath + @"\" + fileNameToCheck + ".png"))
			{
				Log.Warn("Map file outside the data folders, not deleted: " + xmlFile);
				return;
			}
			lock(FileLock)
			{
				var fileName = xmlFile.Replace(".xml", "");
				// File.Delete does not throw for a missing file, so renderings that do not exist
				// are skipped.
				File.Delete(BaseEPiUtil.XMLDataPath + @"\" + xmlFile);
				File.Delete(BaseEPiUtil.PendingPath + @"\" + fileName + ".png");
				File.Delete(BaseEPiUtil.PendingPath + @"\" + fileName + ".html");
				File.Delete(BaseEPiUtil.PublishedPath + @"\" + fileName + ".png");
				File.Delete(BaseEPiUtil.PublishedPath + @"\" + fileName + ".html");
			}
		}

		/// <summary>
		/// Creates the template folder and its DocumentTypeImages subfolder. It then writes each
		/// named text resource and image only where no file of that name exists yet, so files
		/// already on disk are not overwritten. Entries with an empty name are skipped.
		/// </summary>
		private static void CopyResourceFiles()
		{
			var rootdir = new DirectoryInfo(ProcessMapConfigurationSection.Instance.AppSettings["TemplateFolder"].Value);
			var docTypedir = new DirectoryInfo(ProcessMapConfigurationSection.Instance.AppSettings["TemplateFolder"].Value + @"\DocumentTypeImages");
			if(!rootdir.Exists)
			{
				rootdir.Create();
			}
			if(!docTypedir.Exists)
			{
				docTypedir.Create();
			}

			//Copy all the resource files....
			var dictResources = ResourceUtil.GetSymbolResourceFiles();
			foreach(var kvp in dictResources)
			{
				if(!string.IsNullOrEmpty(kvp.Key))
				{
					var resourceFile = new FileInfo(rootdir + @"\" + kvp.Key);
					if(!resourceFile.Exists)
					{
						var writer = resourceFile.CreateText();
						writer.Write(kvp.Value);
						writer.Flush();
						writer.Close();
					}
				}
			}

			//Copy all the document type image files....
			var dictDocumentTypeImages = ResourceUtil.GetDocumentTypeImages();
			foreach(var kvp in dictDocumentTypeImages)
			{
				if(!string.IsNullOrEmpty(kvp.Key))
				{
					var resourceFile = new FileInfo(docTypedir + @"\" + kvp.Key);
					if(!resourceFile.Exists)
					{
						var fileStream = resourceFile.Create();
						fileStream.Write(kvp.Value, 0, kvp.Value.Length);
						fileStream.Flush();
						fileStream.Close();
					}
				}
			}
		}
		/// <summary>
		/// Loaded again on every access, by the PropertyProcessMap type name in the
		/// ProcessMap.EPiServer6 assembly; DeleteMapsOnPage checks it for null.
		/// </summary>
		private static PageDefinitionType PropertyDefinition
		{
			get
			{
				return PageDefinitionType.Load(typeof(PropertyProcessMap).FullName, "ProcessMap.EPiServer6");
			}
		}

		/// <summary>
		/// The trailing separator stops a sibling folder with a longer name from matching: for
		/// folder "C:\data", "C:\data2\x.xml" fails and "C:\data\x.xml" passes. GetFullPath
		/// resolves ".." before the check, and the comparison ignores case.
		/// </summary>
		private static bool IsInsideFolder(string folder, string path)
		{
			var basePath = Path.GetFullPath((folder ?? "") + @"\");
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True when any definition on the page type is of the process map property type.
		/// </summary>
		private static bool IsProcessMapPageType(PageDefinitionCollection pdc)
		{
			return pdc.Any(definition => definition.Type.Name == PropertyDefinition.Name);
		}
	}
}
