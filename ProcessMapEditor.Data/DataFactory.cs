using System;
using System.Net;
using ProcessMapEditor.Data.WebService;

namespace ProcessMapEditor.Data
{
    /// <summary>
    /// Holds how the editor reaches the server (base path, proxy, credentials, forms cookie) and
    /// hands out the web service proxy set up with them.
    /// </summary>
    public class DataFactory
    {
        private static readonly DataFactory _instance = new DataFactory();

        /// <summary>
        /// Gets or sets the URL of the plug-in's extension folder, where its web service lies.
        /// </summary>
        public static string ProcessMapBasePath { get; set; }

        public static DataFactory Instance
        {
            get { return _instance; }
        }

        public IWebProxy Proxy { get; set; }

        public ICredentials Credentials { get; set; }

        public string FormsAuthenticateCookieName { get; set; }

        public string FormsAuthenticateCookieValue { get; set; }

        public string FormsAuthenticateCookiePath { get; set; }

        public string FormsAuthenticateCookieDomain { get; set; }

        /// <summary>
        /// Gets a web service proxy for the current base path, proxy, credentials and cookie.
        /// </summary>
        public DataService DataService
        {
            get
            {
                var service = new DataService(ProcessMapBasePath.TrimEnd('/') + "/" + DataService.FileName)
                {
                    Proxy = Proxy,
                    Credentials = Credentials,
                    PreAuthenticate = Credentials != null,
                    CookieContainer = new CookieContainer()
                };
                if (!string.IsNullOrEmpty(FormsAuthenticateCookieValue))
                {
                    service.CookieContainer.Add(new Cookie(FormsAuthenticateCookieName, FormsAuthenticateCookieValue, FormsAuthenticateCookiePath, FormsAuthenticateCookieDomain));
                }
                return service;
            }
        }
    }
}
