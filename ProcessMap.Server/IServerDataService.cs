using ProcessMap.Server.Common;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.Server
{
    /// <summary>
    /// Storage and rendering of maps, as a CMS plug-in provides them to its pages and web service.
    /// </summary>
    public interface IServerDataService
    {
        string ProcessMapBasePath { get; }

        /// <summary>
        /// The map XML stored under that name, or null.
        /// </summary>
        string LoadProcessMap(string identifier);

        /// <summary>
        /// Stores the map XML and returns its file name (a new one when identifier names none).
        /// </summary>
        string SaveProcessMap(string identifier, string xmlDefinition);

        ProcessMapPage[] GetPageCollection();

        ProcessMapImageData GetProcessMapImageData(string identifier);

        string[] GetAllLanguages();
    }

    /// <summary>
    /// Hands out a plug-in's data service; the configuration names the implementing type.
    /// </summary>
    public interface IServerDataServiceFactory
    {
        IServerDataService GetService(string serviceUrl);
    }
}
