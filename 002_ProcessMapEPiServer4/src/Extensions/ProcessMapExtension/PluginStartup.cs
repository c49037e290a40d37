using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using Beldavia;
using ProcessMap.Server;
using ProcessMapEditor.Data;
using Beldavia.License;
using System.IO;
using System.Collections.Generic;
using log4net;
using ProcessMap.EPiServer4.Core;
using EPiServer;
using EPiServer.Core;
using PageEventArgs = EPiServer.Core.PageEventArgs;
using EPiServer.DataAbstraction;
using ProcessMap.EPiServer4.Property;
using EPiServer.Security;
using EPiServer.DataAccess;
using ProcessMap.Server.Configuration;

namespace ProcessMap.EPiServer4.Extensions.ProcessMapExtension
{
    /// <summary>
    /// This class should take care of the initial startup of the ProcessMap
    /// component AFTER EPiServer has started itself up.
    /// </summary>
    public class PluginStartup : IHttpModule
    {
        /// <summary>
        /// Counts initialized modules across all HttpApplication objects. The first one registers
        /// the page events, and the last one disposed removes them.
        /// </summary>
        private static int _instances = 0;
        /// <summary>
        /// Per-instance flag, so Init and Dispose each change the shared count at most once for
        /// this object.
        /// </summary>
        private bool _isInstanced = false;
        private bool _disposed = false;
        private static readonly object InstanceLock = new object();
        private static readonly object FileLock = new object();
        /// <summary>
        /// The resource files are written once per app domain; later Init calls skip the copy.
        /// </summary>
        private static bool _filesAreCopied = false;
        private static bool _eventsAreSet = false;

        public static bool EventsAreSet
        {
            get { return _eventsAreSet; }
        }
        #region IHttpModule Members

        /// <summary>
        /// Make sure any unmanaged resources are cleaned up properly when
        /// this object is garbage collected.
        /// </summary>
        ~PluginStartup()
        {
            Dispose(false);
        }

        /// <summary>
        /// Cleanup any resources used by this object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called by both the destructor and the Dispose method to actually
        /// cleanup resources used by this object
        /// </summary>
        /// <param name="disposing">
        /// True if we're coming from Dispose, False if we're coming from the
        /// destructor.
        /// </param>
        protected void Dispose(bool disposing)
        {
            // if this object has already been disposed, return.
            if (_disposed)
            {
                return;
            }

            // If no unstancing of this plugin started yet return.
            // (This means that we will cleanup everything correctly immediately).
            if (!_isInstanced)
            {
                return;
            }

            // The unlocked checks above are only a fast path. _disposed is read again under the
            // lock because another thread may have disposed this object in between.
            lock (InstanceLock)
            {
                // if this object has already been disposed, return.
                if (_disposed)
                {
                    return;
                }

                // mark this object as disposed.
                _disposed = true;

                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }

                // The count drops only after the object is marked disposed, so a second Dispose or
                // the finalizer cannot count it twice.
                _instances--;

                // If there are still other instances of this class active,
                // let them continue.
                if (_instances > 0)
                {
                    return;
                }

                // Handlers are removed only when the count reaches zero, matching the single
                // registration made by the first Init.
                EPiServer.Global.EPDataFactory.DeletingPage -= ProcessMap_OnDeletingPage;
                EPiServer.Global.EPDataFactory.CreatedPage -= ProcessMap_OnCreatedPage;
                _eventsAreSet = false;
            }
        }

        /// <summary>
        /// This method will be called once by ASP.NET to initalize the 
        /// IHttpModule Interface. In this method you can attach the
        /// HttpApplication events to any functions you want to be called.
        /// </summary>
        /// <param name="objApp">
        /// The reference to the current HttpApplication
        /// </param>
        public void Init(HttpApplication objApp)
        {
            // If the plugin is already initialized, don't do it again.
            if (_isInstanced)
            {
                return;
            }

            // Checked again under the lock so that two threads cannot both count this instance.
            lock (InstanceLock)
            {
                // If the plugin is already initialized, don't do it again.
                if (_isInstanced)
                {
                    return;
                }

                _isInstanced = true;
                _instances++;

                // If there are other running instances of this class, don't 
                // start a new one. All the startup stuff has to happen once.
                if (_instances > 1)
                {
                    // Only the first instance reaches the setup below, so the event handlers are
                    // attached once rather than once per HttpApplication.
                    return;
                }

                // register events
                EPiServer.Global.EPDataFactory.DeletingPage += ProcessMap_OnDeletingPage;
                EPiServer.Global.EPDataFactory.CreatedPage += ProcessMap_OnCreatedPage;
                _eventsAreSet = true;

                // This is the physical application path; we can get it from HttpRuntime. The assumption is that we are in a /<something> folder below
                BaseEPiUtil.ApplicationVirtualDir = UriUtil.EnsureSlashAtEnd(objApp.Context.Request.ApplicationPath);
                BaseEPiUtil.ApplicationPath = objApp.Context.Server.MapPath(BaseEPiUtil.ApplicationVirtualDir);
                Uri u = objApp.Context.Request.Url;
                // Built from scheme, host and the extension dir, e.g. "http" + "://" +
                // "example.com" + dir.
                ProcessMapEditor.Data.DataFactory.ProcessMapBasePath = u.Scheme + Uri.SchemeDelimiter + u.Host + BaseEPiUtil.ProcessMapExtensionVirtualDir;
                // The web.config data path is used only if that directory exists; otherwise the
                // folder under the extension dir is used.
                BaseEPiUtil.XMLDataPath = Directory.Exists(BaseEPiUtil.WebConfigXMLDataPath) ? BaseEPiUtil.WebConfigXMLDataPath
                    : objApp.Context.Server.MapPath(BaseEPiUtil.ProcessMapExtensionVirtualDir + "ProcessMapData/ProcessMap_XMLDefinitions");

                // Make sure files are copied correctly
                if (_filesAreCopied == false)
                {

                    // Both folders are created when missing, and DirectoryInfo.Create also creates
                    // missing parent folders.
                    DirectoryInfo templateFolder = new DirectoryInfo(ProcessMapConfigurationSection.Instance.AppSettings["TemplateFolder"].Value);
                    DirectoryInfo imageFolder = new DirectoryInfo(ProcessMapConfigurationSection.Instance.AppSettings["TemplateFolder"].Value + "\\DocumentTypeImages");
                    if (!templateFolder.Exists)
                    {
                        templateFolder.Create();
                    }

                    if (!imageFolder.Exists)
                    {
                        imageFolder.Create();
                    }

                    // Files are written only if absent, so files already on disk are kept as they
                    // are. Entries with an empty name are skipped.
                    Dictionary<string, string> symbols = ResourceUtil.GetSymbolResourceFiles();
                    foreach (KeyValuePair<string, string> kvp in symbols)
                    {
                        if (!String.IsNullOrEmpty(kvp.Key))
                        {
                            FileInfo file = new FileInfo(templateFolder + "\\" + kvp.Key);
                            if (!file.Exists)
                            {
                                StreamWriter writer = file.CreateText();
                                writer.Write(kvp.Value);
                                writer.Flush();
                                writer.Close();
                            }
                        }
                    }

                    Dictionary<string, byte[]> documentTypes = ResourceUtil.GetDocumentTypeImages();
                    foreach (KeyValuePair<string, byte[]> kvp in documentTypes)
                    {
                        if (!String.IsNullOrEmpty(kvp.Key))
                        {
                            FileInfo file = new FileInfo(imageFolder + "\\" + kvp.Key);
                            if (!file.Exists)
                            {
                                FileStream stream = file.Create();
                                stream.Write(kvp.Value, 0, kvp.Value.Length);
                                stream.Flush();
                                stream.Close();
                            }
                        }
                    }

                    _filesAreCopied = true;
                }


            }
        }
        #endregion
        // TM-158 This method ensures that ProcessMap asks license after loading
        public static void ValidateLicense()
        {
            // Validates the license named "ProcessMap" when called; Init does not call it.
            LicenseRuntime.ValidateLicense("ProcessMap");
        }
      
        /// <summary>
        /// Deletes all related files if a ProcessMap page is being deleted (also handles children)
        /// </summary>
        private static void ProcessMap_OnDeletingPage(object sender, PageEventArgs e)
        {
            // Runs before the delete, while the page and its children can still be loaded.
            ProcessMap_OnDeletingPage_Recursive(EPiServer.Global.EPDataFactory.GetPage(e.PageLink));
        }

        private static void ProcessMap_OnCreatedPage(object sender, PageEventArgs e)
        {
            // Only events that carry no PageData are handled; the page is then loaded by its link.
            if (e.Page == null)
            {
                EPiServer.Core.PageData pageData = EPiServer.Global.EPDataFactory.GetPage(e.PageLink);

                int? pageDefID = null;

                // Finds the first property definition on this page type that uses the ProcessMap
                // property type. Pages without one are left unchanged.
                EPiServer.DataAbstraction.PageDefinitionCollection defCollection = EPiServer.DataAbstraction.PageDefinition.List(pageData.PageTypeID);
                foreach (EPiServer.DataAbstraction.PageDefinition def in defCollection)
                {
                    if (def.Type.Name == PropertyDefinition.Name)
                    {
                        pageDefID = def.ID;
                        break;
                    }
                }

                if (!pageDefID.HasValue)
                {
                    return;
                }


                bool valueChanged = false;

                for (int pi = 0; pi < pageData.Property.Count; pi++)
                {
                              
                    if (pageData.Property[pi].PageDefinitionID == pageDefID
                            && pageData.Property[pi].Value != null)
                    {
                        // The stored value is "file.xml|text". displayText keeps its leading "|"
                        // so it can be appended back; for example, "a.xml|Map" gives fileName
                        // "a.xml" and displayText "|Map".
                        string fileName = pageData.Property[pi].Value.ToString();
                        string displayText = "";

                        if (fileName.Contains("|"))
                        {
                            displayText = fileName.Substring(fileName.IndexOf("|"));
                            fileName = fileName.Substring(0, fileName.IndexOf("|"));
                        }

                        if (!String.IsNullOrEmpty(fileName))
                        {
                            // Only .xml values, in any case, are handled. The map is loaded and
                            // saved with no name given, and the returned file name replaces the
                            // old one in the property.
                            if (fileName.ToLower().EndsWith(".xml"))
                            {
                                string newFileName = DataService.Instance.SaveProcessMap(null, DataService.Instance.LoadProcessMap(fileName));

                                pageData.Property[pi].Value = newFileName + displayText;
                                valueChanged = true;
                            }
                        }
                    }


                }

                if (valueChanged)
                {
                    // A published page is saved with Publish so the new value is live.
                    // ForceCurrentVersion keeps the change on the current version.
                    if (pageData.CheckPublishedStatus(PagePublishedStatus.Published))
                    {
                        EPiServer.Global.EPDataFactory.Save(pageData, EPiServer.DataAccess.SaveAction.Publish | EPiServer.DataAccess.SaveAction.ForceCurrentVersion);
                    }
                    else
                    {
                        EPiServer.Global.EPDataFactory.Save(pageData, EPiServer.DataAccess.SaveAction.Save | EPiServer.DataAccess.SaveAction.ForceCurrentVersion);
                    }
                }
            }

        }

        /// <summary>
        /// Covers every language branch and every stored version of each branch, then recurses into
        /// children, so maps are deleted for the whole subtree.
        /// </summary>
        private static void ProcessMap_OnDeletingPage_Recursive(PageData objPage)
        {
            foreach (PageData page in EPiServer.Global.EPDataFactory.GetLanguageBranches(objPage.PageLink))
            {
                DeleteMapsOnPage(page);

                //Also delete any versions of this page
                PageVersionCollection versions = PageVersion.List(page.PageLink);
                foreach (PageVersion version in versions)
                {
                    // NoAccess is the required access level, so loading a version does not depend
                    // on the current user's rights.
                    DeleteMapsOnPage(EPiServer.Global.EPDataFactory.GetPage(version.ID, AccessControlList.NoAccess));
                }
            }
            
            PageDataCollection objChildren = EPiServer.Global.EPDataFactory.GetChildren(objPage.PageLink, AccessControlList.NoAccess);
            for (int i = 0; i < objChildren.Count; i++)
            {
                ProcessMap_OnDeletingPage_Recursive(objChildren[i]);
            }
        }

        private static void DeleteMapsOnPage(PageData page)
        {
            // Returns when the ProcessMap property type cannot be loaded.
            if (PropertyDefinition == null)
            {
                return;
            }

            PageType pageType = PageType.Load(page.PageTypeID);
            foreach (PageDefinition pd in pageType.Definitions)
            {
                // Empty values are skipped. Any other value is passed on, and DeleteFiles then
                // ignores names that do not end in .xml.
                if (pd.Type.Name == PropertyDefinition.Name
                        && page.Property[pd.Name] != null
                        && page.Property[pd.Name].ToString() != "")
                {
                    DeleteFiles(page.Property[pd.Name].ToString());
                }
            }
        }

        private static void DeleteFiles(string xmlFile)
        {
            xmlFile = xmlFile.Split('|')[0]; // the stored value is "file.xml| map text"
            // Case-sensitive check; values not ending in ".xml" delete nothing.
            if (!xmlFile.EndsWith(".xml"))
            {
                return;
            }
            // One lock for all deletions, so concurrent deletes do not interleave. File.Delete
            // does not throw for a missing file, so a map without pending or published output is
            // fine.
            lock (FileLock)
            {
                // For example, "a.xml" gives the root "a", which names a.png and a.html in both
                // the pending and published folders.
                string fileRoot = xmlFile.Replace(".xml", "");
                File.Delete(BaseEPiUtil.XMLDataPath + "\\" + xmlFile);
                File.Delete(BaseEPiUtil.PendingPath + "\\" + fileRoot + ".png");
                File.Delete(BaseEPiUtil.PendingPath + "\\" + fileRoot + ".html");
                File.Delete(BaseEPiUtil.PublishedPath + "\\" + fileRoot + ".png");
                File.Delete(BaseEPiUtil.PublishedPath + "\\" + fileRoot + ".html");
            }
        }
 

        /// <summary>
        /// Loaded anew on every access; nothing is cached.
        /// </summary>
        private static PageDefinitionType PropertyDefinition
        {
            get
            {
                return PageDefinitionType.Load(typeof(PropertyProcessMap).FullName, "ProcessMap.EPiServer4");
            }
        }

        private static bool IsProcessMapPageType(PageDefinitionCollection pdc)
        {
            foreach (object obj in pdc)
            {
                if (obj.GetType().Name == PropertyDefinition.Name)
                {
                    return true;
                }
            }
            return false;
        }        
    }
}
