using System.Web.Services;
using System.Web.Services.Protocols;

namespace ProcessMapEditor.Data.WebService
{
    /// <summary>
    /// SOAP proxy of the plug-in's web service (DataService.asmx in the extension folder).
    /// </summary>
    [WebServiceBinding(Name = "DataServiceSoap", Namespace = Namespace)]
    public class DataService : SoapHttpClientProtocol
    {
        public const string Namespace = "urn:ProcessMap";
        public const string FileName = "DataService.asmx";

        public DataService(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Calls the server; any failure (unreachable, refused, not signed in) throws.
        /// </summary>
        [SoapDocumentMethod(Namespace + "/Ping", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public void Ping()
        {
            Invoke("Ping", new object[0]);
        }
    }
}
