/*
 * Returns the shared DataService instance for every request, whatever service URL is given.
 */
using ProcessMap.Server;

namespace ProcessMap.EPiServer6.Core
{
    internal class DataServiceFactory : IServerDataServiceFactory
    {
        public IServerDataService GetService(string serviceUrl)
        {
            return DataService.Instance;
        }
    }
}
