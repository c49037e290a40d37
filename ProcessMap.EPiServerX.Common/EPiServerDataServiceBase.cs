using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.Server;
using ProcessMap.Server.Common;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.EpiserverX.Common
{
    /// <summary>
    /// Base of the plug-ins' data services: maps are files in ProcessMapXmlDataPath.
    /// </summary>
    public abstract class EPiServerDataServiceBase : IServerDataService
    {
        /// <summary>
        /// The physical folder of the map XML files (BaseEPiUtil.XMLDataPath).
        /// </summary>
        public string ProcessMapXmlDataPath
        {
            get { return BaseEPiUtil.XMLDataPath; }
        }

        public abstract string ProcessMapBasePath { get; }

        public abstract string LoadProcessMap(string identifier);

        public abstract string SaveProcessMap(string identifier, string xmlDefinition);

        public abstract ProcessMapPage[] GetPageCollection();

        public abstract ProcessMapImageData GetProcessMapImageData(string identifier);

        public abstract string[] GetAllLanguages();

        /// <summary>
        /// The file name in a stored property value: the part before any "|", trimmed, without any
        /// folder, e.g. "dir/abc.xml| Start End" gives "abc.xml"; null gives null.
        /// </summary>
        protected static string ParseFilename(string identifier)
        {
            if (identifier == null)
            {
                return null;
            }
            int bar = identifier.IndexOf('|');
            string name = (bar < 0 ? identifier : identifier.Substring(0, bar)).Trim();
            return name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }
    }
}
