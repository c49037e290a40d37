/*
 * Hands back the one shared DataService.Instance for every call, whatever service URL is passed
 * in.
 */
using ProcessMap.Server;

namespace ProcessMap.EPiServer4.Core
{
    internal class DataServiceFactory : IServerDataServiceFactory
    {
        #region IServerDataServiceFactory Members

        public IServerDataService GetService(string serviceUrl)
        {
            return DataService.Instance;
        }

        #endregion
    }
}
