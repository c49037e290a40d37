/*
 * Returns the single shared DataService instance for any service URL; the URL is ignored.
 */
using System.Web;
using ProcessMap.EPiServer7.Common.Core;
using ProcessMap.Server;

namespace ProcessMap.EPiServer7.Core
{
    class DataServiceFactory : IServerDataServiceFactory
    {
        public IServerDataService GetService(string serviceUrl)
        {
            return DataService.Instance;
        }
    }
}
