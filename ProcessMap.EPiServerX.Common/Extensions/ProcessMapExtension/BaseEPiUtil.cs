using System.IO;
using ProcessMapSection = ProcessMap.Server.Configuration.ProcessMapConfigurationSection;

namespace ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension
{
    /// <summary>
    /// Paths of a plug-in: set at start-up (application, XML data) or read from the processMap
    /// section's appSettings (keys XMLDataPath, PendingPath, PublishedPath, PendingVirtualDir,
    /// PublishedVirtualDir, TemplateFolder, AltText, CssPath; WebConfig* are null when absent).
    /// </summary>
    public class BaseEPiUtil
    {
        private static string _extensionVirtualDir;

        /// <summary>
        /// The site's virtual root, ending with "/".
        /// </summary>
        public static string ApplicationVirtualDir { get; set; }

        /// <summary>
        /// The physical folder of ApplicationVirtualDir.
        /// </summary>
        public static string ApplicationPath { get; set; }

        /// <summary>
        /// The physical folder of the map XML files.
        /// </summary>
        public static string XMLDataPath { get; set; }

        /// <summary>
        /// The plug-in's folder, ending with "/": ApplicationVirtualDir + "Extensions/ProcessMapExtension/" unless set
        /// ("~/" in a set value stands for ApplicationVirtualDir).
        /// </summary>
        public static string ProcessMapExtensionVirtualDir
        {
            get { return (_extensionVirtualDir ?? "~/Extensions/ProcessMapExtension/").Replace("~/", ApplicationVirtualDir ?? "/"); }
            set { _extensionVirtualDir = value; }
        }

        public static string WebConfigXMLDataPath => Setting("XMLDataPath");

        public static string WebConfigPendingPath => Setting("PendingPath");

        public static string WebConfigPublishedPath => Setting("PublishedPath");

        public static string WebConfigPendingVirtualDir => Setting("PendingVirtualDir");

        public static string WebConfigPublishedVirtualDir => Setting("PublishedVirtualDir");

        /// <summary>
        /// URL folder of the images of unpublished versions (no trailing "/"): the web.config one if it is a folder of
        /// the site, else ProcessMapData/Pending in the plug-in's folder.
        /// </summary>
        public static string PendingVirtualDir => IsSiteFolder(WebConfigPendingVirtualDir) ? WebConfigPendingVirtualDir : ProcessMapExtensionVirtualDir + "ProcessMapData/Pending";

        /// <summary>
        /// URL folder of the images of published versions (no trailing "/"): the web.config one if it is a folder of
        /// the site, else ProcessMapData/Published in the plug-in's folder.
        /// </summary>
        public static string PublishedVirtualDir => IsSiteFolder(WebConfigPublishedVirtualDir) ? WebConfigPublishedVirtualDir : ProcessMapExtensionVirtualDir + "ProcessMapData/Published";

        /// <summary>
        /// The web.config folder if it exists, else ProcessMapData/Pending in the plug-in's folder.
        /// </summary>
        public static string PendingPath => Directory.Exists(WebConfigPendingPath) ? WebConfigPendingPath : MapPath("ProcessMapData/Pending");

        /// <summary>
        /// The web.config folder if it exists, else ProcessMapData/Published in the plug-in's folder.
        /// </summary>
        public static string PublishedPath => Directory.Exists(WebConfigPublishedPath) ? WebConfigPublishedPath : MapPath("ProcessMapData/Published");

        /// <summary>
        /// Folder of the symbol files and document type images: TemplateFolder, else ProcessMapData/Templates
        /// in the plug-in's folder.
        /// </summary>
        public static string TemplateFolderPath => Setting("TemplateFolder") ?? MapPath("ProcessMapData/Templates");

        /// <summary>
        /// Settings of the map display.
        /// </summary>
        public static class Configuration
        {
            /// <summary>
            /// Alt text of a map image whose map has no text.
            /// </summary>
            public static string AltText => Setting("AltText") ?? "Process map";

            /// <summary>
            /// The maps' style sheet: ProcessMap.css in the plug-in's folder unless set.
            /// </summary>
            public static string CssPath => Setting("CssPath") ?? ProcessMapExtensionVirtualDir + "ProcessMap.css";
        }

        private static string Setting(string key)
        {
            string value = ProcessMapSection.Instance.AppSettings[key]?.Value;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// The physical path of a folder in the plug-in's folder, found from ApplicationPath.
        /// </summary>
        private static string MapPath(string folder) => PhysicalPath(ProcessMapExtensionVirtualDir + folder);

        private static bool IsSiteFolder(string virtualDir) => virtualDir != null && Directory.Exists(PhysicalPath(virtualDir));

        /// <summary>
        /// The physical path of a URL path of the site, found from ApplicationPath.
        /// </summary>
        private static string PhysicalPath(string virtualPath)
        {
            string root = ApplicationVirtualDir ?? "/";
            string relative = virtualPath.StartsWith(root) ? virtualPath.Substring(root.Length) : virtualPath.TrimStart('/');
            return Path.Combine(ApplicationPath ?? "", relative.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
