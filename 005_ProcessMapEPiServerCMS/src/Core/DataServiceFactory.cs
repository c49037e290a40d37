/*
 * Hands every caller the single shared DataService instance and ignores the service URL it is
 * given.
 */
using ProcessMap.Server;

namespace ProcessMap.EPiServerCMS.Core
{
	class DataServiceFactory : IServerDataServiceFactory
	{
		#region IServerDataServiceFactory Members

		public IServerDataService GetService(string serviceUrl)
		{
			return DataService.Instance;
		}

		#endregion
	}
}
