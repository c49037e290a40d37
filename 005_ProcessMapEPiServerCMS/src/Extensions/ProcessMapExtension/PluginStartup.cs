/*
 * HTTP module that keeps ProcessMap data in step with EPiServer pages. The first module instance
 * in the AppDomain sets up the paths and copies template files. It also hooks DataFactory's
 * DeletingPage and CreatedPage events, either through reflection on FirstBeginRequest or directly.
 * Deleting a page removes the map files stored in its ProcessMap properties. This covers every
 * language branch, every version and every descendant. A newly created page gets its own copy of
 * each referenced map. A static counter under a shared lock makes only the last disposed instance
 * unhook the events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Beldavia.License;
using ProcessMap.EPiServerCMS.Core;
using ProcessMap.EPiServerCMS.Property;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;

namespace ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension
{
	public class PluginStartup : IHttpModule
	{
		/// <summary>
		/// Counts initialised module instances across the AppDomain. Init increments it and Dispose
		/// decrements it, both under _instanceLock.
		/// </summary>
		private static int instances;
		private bool _isInstanced;
		private bool disposed;
		private static readonly object _instanceLock = new object();
		private static bool FilesAreCopied;
		private static bool EventsAreSet;
		private static object fileLock = new object();
		/// <summary>
		/// The delegates are kept in static fields so that Dispose can remove exactly the handlers
		/// that OnFirstBeginRequest added.
		/// </summary>
		private static PageEventHandler ProcessMap_OnDeletingPageHandler = null;
		private static PageEventHandler ProcessMap_OnCreatedPageHandler = null;

		~PluginStartup()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Checks the flags before and again inside the lock, so two racing calls decrement the
		/// counter only once. Instances that were never initialised never touch it.
		/// </summary>
		protected void Dispose(Boolean disposing)
		{
			if (disposed)
				return;
			if (!_isInstanced)
				return;
			lock (_instanceLock)
			{
				if (disposed)
					return;
				disposed = true;
				if (disposing)
					GC.SuppressFinalize(this);
				instances--;
				// The events are shared by all instances, so they are removed only when the count
				// reaches zero.
				if (instances > 0)
					return;
				DeletingPageEvent.RemoveEventHandler(DataFactory.Instance, ProcessMap_OnDeletingPageHandler);
				CreatedPageEvent.RemoveEventHandler(DataFactory.Instance, ProcessMap_OnCreatedPageHandler);
				EventsAreSet = false;
			}
		}

		/// <summary>
		/// Every instance takes part in the count, but only the first one (count 1) runs the setup
		/// below. Later instances return right after incrementing.
		/// </summary>
		public void Init(HttpApplication objApp)
		{
			if (_isInstanced)
				return;
			lock (_instanceLock)
			{
				if (_isInstanced)
					return;
				_isInstanced = true;
				instances++;
				if (instances > 1)
					return;

				Assembly episerverAssembly = Assembly.Load("EPiServer");
				Type initType = episerverAssembly.GetType("EPiServer.Web.InitializationModule");
				// When EPiServer exposes InitializationModule, hooking waits for its
				// FirstBeginRequest event. Otherwise the events are hooked at once.
				if (initType != null)
				{
					var eventInfo = initType.GetEvent("FirstBeginRequest");
					var myHandler = Delegate.CreateDelegate(typeof(EventHandler), this, "OnFirstBeginRequest");
					eventInfo.AddEventHandler(initType, myHandler);
				}
				else
				{
					OnFirstBeginRequest(null, null);
				}
				BaseEPiUtil.ApplicationVirtualDir = Beldavia.UriUtil.EnsureSlashAtEnd(objApp.Context.Request.ApplicationPath);
				BaseEPiUtil.ApplicationPath = objApp.Context.Server.MapPath(BaseEPiUtil.ApplicationVirtualDir);

				Uri myUri = objApp.Context.Request.Url;
				// Combines the request's scheme and host with the extension's virtual folder, for
				// example "https" + "://" + "site" + "/ProcessMapExtension/".
				ProcessMapEditor.Data.DataFactory.ProcessMapBasePath = myUri.Scheme + Uri.SchemeDelimiter + myUri.Host + BaseEPiUtil.ProcessMapExtensionVirtualDir;
				// A configured XML data folder is used only if it already exists on disk.
				// Otherwise the folder under the extension's virtual directory is used.
				BaseEPiUtil.XMLDataPath = Directory.Exists(BaseEPiUtil.WebConfigXMLDataPath) ? BaseEPiUtil.WebConfigXMLDataPath : objApp.Context.Server.MapPath(BaseEPiUtil.ProcessMapExtensionVirtualDir + "ProcessMapData/ProcessMap_XMLDefinitions");

				//copy files to the instance
				if (!FilesAreCopied)
				{
					var svgFolder = new DirectoryInfo(Server.Configuration.ProcessMapConfigurationSection.Instance.
						AppSettings["TemplateFolder"].Value);
					var documentFolder =
						new DirectoryInfo(Server.Configuration.ProcessMapConfigurationSection.Instance.
							AppSettings["TemplateFolder"].Value
												+ "\\DocumentTypeImages");
					if (!svgFolder.Exists)
						svgFolder.Create();
					if (!documentFolder.Exists)
						documentFolder.Create();

					Dictionary<string, string> svgFiles = Server.ResourceUtil.GetSymbolResourceFiles();
					foreach (KeyValuePair<string, string> item in svgFiles)
					{
						if (string.IsNullOrEmpty(item.Key))
							continue;
						var svgFile = new FileInfo(svgFolder + "\\" + item.Key);

						if (!svgFile.Exists)
						{
							StreamWriter sw = svgFile.CreateText();
							sw.Write(item.Value);
							sw.Flush();
							sw.Close();
						}
					}

					Dictionary<string, byte[]> documentFiles = Server.ResourceUtil.GetDocumentTypeImages();
					foreach (KeyValuePair<string, byte[]> item in documentFiles)
					{
						if (string.IsNullOrEmpty(item.Key))
							continue;
						var documentFile = new FileInfo(documentFolder + "\\" + item.Key);

						if (!documentFile.Exists)
						{
							FileStream fs = documentFile.Create();
							fs.Write(item.Value, 0, item.Value.Length);
							fs.Flush();
							fs.Close();
						}
					}
					FilesAreCopied = true;
				}
			}
		}

		/// <summary>
		/// Runs at most once while EventsAreSet is true. Dispose clears that flag, which lets a
		/// later first instance hook the events again.
		/// </summary>
		public void OnFirstBeginRequest(object sender, EventArgs e)
		{
			if (EventsAreSet)
				return;

			ProcessMap_OnDeletingPageHandler = ProcessMap_OnDeletingPage;
			ProcessMap_OnCreatedPageHandler = ProcessMap_OnCreatedPage;

			DeletingPageEvent.AddEventHandler(DataFactory.Instance, ProcessMap_OnDeletingPageHandler);
			CreatedPageEvent.AddEventHandler(DataFactory.Instance, ProcessMap_OnCreatedPageHandler);
			EventsAreSet = true;
		}

		private System.Reflection.EventInfo __deletingPageEvent;
		/// <summary>
		/// Looks up the DeletingPage event once through reflection and caches it per instance. Any
		/// failure is wrapped with a message naming the plug-in.
		/// </summary>
		private System.Reflection.EventInfo DeletingPageEvent
		{
			get
			{
				if (__deletingPageEvent == null)
				{
					try
					{
						__deletingPageEvent = DataFactory.Instance.GetType().GetEvent("DeletingPage");
					}
					catch (Exception ex)
					{
						throw new Exception("Error initializing DeletingPage in PluginStartup", ex);
					}
				}
				return __deletingPageEvent;
			}
		}
		private System.Reflection.EventInfo __createdPageEvent;
		private System.Reflection.EventInfo CreatedPageEvent
		{
			get
			{
				if (__createdPageEvent == null)
				{
					try
					{
						__createdPageEvent = DataFactory.Instance.GetType().GetEvent("CreatedPage");
					}
					catch (Exception ex)
					{
						throw new Exception("Error initializing DeletingPage in PluginStartup", ex);
					}
				}
				return __createdPageEvent;
			}
		}

		private static void ProcessMap_OnDeletingPage(object sender, PageEventArgs e)
		{
			ProcessMap_OnDeletingPage_Recursive(DataFactory.Instance.GetPage(e.PageLink));
		}

		/// <summary>
		/// Deletes the map files referenced by each language branch and by each stored version of
		/// that branch. It then recurses into the child pages, so a deleted subtree loses the maps
		/// of all its pages.
		/// </summary>
		private static void ProcessMap_OnDeletingPage_Recursive(PageData objPage)
		{
			PageDataCollection pages = DataFactory.Instance.GetLanguageBranches(objPage.PageLink);
			foreach (PageData p in pages)
			{
				DeleteMapsOnPage(p);
				PageVersionCollection pageVersions = PageVersion.List(p.PageLink, p.LanguageBranch);
				foreach (PageVersion version in pageVersions)
				{
					DeleteMapsOnPage(DataFactory.Instance.GetPage(version.ID));
				}
			}
			PageDataCollection children = DataFactory.Instance.GetChildren(objPage.PageLink);
			for (int i = 0; i < children.Count; ++i)
			{
				ProcessMap_OnDeletingPage_Recursive(children[i]);
			}
		}

		private static void ProcessMap_OnCreatedPage(object sender, PageEventArgs e)
		{
			// Work happens only when the event carries a page link and no page object.
			if (e.Page == null)
			{
				PageData objPage = DataFactory.Instance.GetPage(e.PageLink);
				int? pageDefinitionId = null;
				PageDefinitionCollection pdc = PageDefinition.List(objPage.PageTypeID);
				// Finds the first property definition on the page type whose type is the
				// ProcessMap property. Page types without one are left untouched.
				foreach (PageDefinition pd in pdc)
				{
					if (pd.Type.Name == PropertyDefinition.Name)
					{
						pageDefinitionId = pd.ID;
						break;
					}
				}
				if (!pageDefinitionId.HasValue)
					return;
				objPage = objPage.CreateWritableClone();
				bool isUpdated = false;
				for (int i = 0; i < objPage.Property.Count; ++i)
				{
					if (objPage.Property[i].PageDefinitionID == pageDefinitionId.Value)
					{
						if (objPage.Property[i].Value != null)
						{
							string fileName = objPage.Property[i].Value.ToString();
							string extraString = "";

							//Jump Feature
							if (fileName.Contains("|"))
							{
								extraString = fileName.Substring(fileName.IndexOf("|"));
								fileName = fileName.Substring(0, fileName.IndexOf("|"));
							}

							if (!string.IsNullOrEmpty(fileName))
								if (fileName.ToLower().EndsWith(".xml"))
								{
									// Loads the referenced map and saves it under a new name, so
									// the new page no longer shares the file with the page it came
									// from.
									string newProcessMap = DataService.Instance.SaveProcessMap(null, DataService.Instance.LoadProcessMap(fileName));
									objPage.Property[i].Value = newProcessMap + extraString;
									isUpdated = true;
								}
						}
					}
				}
				if (isUpdated)
				{
					// Republishes a page that was already published (ignoring dates) and otherwise
					// only saves it. In both cases ForceCurrentVersion updates the current version
					// instead of creating a new one.
					if (objPage.CheckPublishedStatus(PagePublishedStatus.PublishedIgnoreDates))
						DataFactory.Instance.Save(objPage, EPiServer.DataAccess.SaveAction.Publish | EPiServer.DataAccess.SaveAction.ForceCurrentVersion);
					else
						DataFactory.Instance.Save(objPage, EPiServer.DataAccess.SaveAction.Save | EPiServer.DataAccess.SaveAction.ForceCurrentVersion);
				}
			}
		}

		/// <summary>
		/// Returns without doing anything when the ProcessMap property type is not registered.
		/// Otherwise it deletes files for every non-empty property of that type on the page's type.
		/// </summary>
		private static void DeleteMapsOnPage(PageData page)
		{
			PageDefinitionType processMapPropertyDefinition = PropertyDefinition;
			if (processMapPropertyDefinition == null)
				return;
			PageType pt = PageType.Load(page.PageTypeID);

			foreach (PageDefinition pd in pt.Definitions)
			{
				if (pd.Type.Name == processMapPropertyDefinition.Name && page.Property[pd.Name] != null && page.Property[pd.Name].ToString() != "")
					DeleteFiles(page.Property[pd.Name].ToString());
			}
		}

		private static void DeleteFiles(string xmlFile)
		{
			xmlFile = xmlFile.Split('|')[0]; // the stored value is "file.xml| map text"
			if (!xmlFile.EndsWith(".xml"))
				return;

			// fileLock serialises deletions across concurrent page events.
			lock (fileLock)
			{
				// For "map1.xml" this deletes map1.xml from the XML data folder, plus map1.png and
				// map1.html from both the pending and the published folders.
				string fileName = xmlFile.Replace(".xml", "");
				//Delete file system files
				System.IO.File.Delete(BaseEPiUtil.XMLDataPath + "\\" + xmlFile);
				System.IO.File.Delete(BaseEPiUtil.PendingPath + "\\" + fileName + ".png");
				System.IO.File.Delete(BaseEPiUtil.PendingPath + "\\" + fileName + ".html");
				System.IO.File.Delete(BaseEPiUtil.PublishedPath + "\\" + fileName + ".png");
				System.IO.File.Delete(BaseEPiUtil.PublishedPath + "\\" + fileName + ".html");
			}
		}

		/// <summary>
		/// Loads the definition type on every access by the full name of PropertyProcessMap and the
		/// "ProcessMap.EPiServerCMS" assembly name.
		/// </summary>
		private static PageDefinitionType PropertyDefinition
		{
			get
			{
				return PageDefinitionType.Load(typeof(PropertyProcessMap).FullName, "ProcessMap.EPiServerCMS");
			}
		}

		private static bool IsProcessMapPageType(PageDefinitionCollection pdc)
		{
			return pdc.Any(definition => definition.Type.Name == PropertyDefinition.Name);
		}

		/// <summary>
		/// Delegates to LicenseRuntime and passes the product name "ProcessMap".
		/// </summary>
		public static void ValidateLicense()
		{
			LicenseRuntime.ValidateLicense("ProcessMap");
		}
	}
}
