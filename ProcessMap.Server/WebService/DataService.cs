using System;
using System.Web;
using System.Web.Services;
using log4net;
using ProcessMap.Server.Common;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.Server.WebService
{
    /// <summary>
    /// The web service (DataService.asmx) that the editor client calls: Ping, and the data service
    /// operations of the configured factory's service.
    /// </summary>
    [WebService(Namespace = ProcessMapEditor.Data.WebService.DataService.Namespace)]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class DataService : System.Web.Services.WebService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DataService));

        private static IServerDataService Service
        {
            get { return ServerDataFactory.Instance.GetDataService(HttpContext.Current.Request.Url.AbsoluteUri); }
        }

        /// <summary>
        /// Succeeds when the caller may use the service (the host's authentication has let it in).
        /// </summary>
        [WebMethod]
        public void Ping()
        {
        }

        [WebMethod]
        public string LoadProcessMap(string identifier)
        {
            return Call(() => Service.LoadProcessMap(identifier));
        }

        [WebMethod]
        public string SaveProcessMap(string identifier, string xmlDefinition)
        {
            return Call(() => Service.SaveProcessMap(identifier, xmlDefinition));
        }

        [WebMethod]
        public ProcessMapPage[] GetPageCollection()
        {
            return Call(() => Service.GetPageCollection());
        }

        [WebMethod]
        public ProcessMapImageData GetProcessMapImageData(string identifier)
        {
            return Call(() => Service.GetProcessMapImageData(identifier));
        }

        [WebMethod]
        public string[] GetAllLanguages()
        {
            return Call(() => Service.GetAllLanguages());
        }

        /// <summary>
        /// Logs a failure before the SOAP fault reports it.
        /// </summary>
        private static T Call<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (Exception exc)
            {
                Log.Error("ProcessMap web service call failed", exc);
                throw;
            }
        }
    }
}
