/*
 * Reads the launch parameters from the query string of the activation address and exposes them as
 * typed settings. When the application is not network-deployed, a fixed parameter set chosen by
 * host name is used instead. Call Initialize first: it sets the UI culture and gives DataFactory
 * its base path. SetupAuthentication then installs the system proxy and configures
 * DataFactory.Instance, either with a forms cookie taken from the parameters or with Windows
 * credentials that are checked by pinging the data service. Every setting reads the same parameter
 * collection, which is built once and cached.
 */
using System;
using System.Collections.Specialized;
using System.Deployment.Application;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using ProcessMapEditor.Data;
using ProcessMapEditor.Data.WebService;
using Meridium;
using System.Diagnostics;

namespace ProcessMap.Client
{
    /// <summary>
    /// Application-wide client settings and authentication setup.
    /// </summary>
    public static class ClientApplication
    {
        /// <summary>
        /// The version string is cached after the first read; the custom-parameter string is
        /// overwritten on every read of CustomParameters.
        /// </summary>
        private static string _applicationVersionString, _customParameters;
        /// <summary>
        /// Built lazily by the QueryStringParameters getter, and replaced wholesale by its setter.
        /// </summary>
        private static NameValueCollection _queryStringParameters;

        /// <summary>
        /// Gets the application version string.
        /// </summary>
        /// <value>The application version string.</value>
        public static string ApplicationVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_applicationVersionString))
                {
                    // A network-deployed copy reports its deployment version; otherwise the
                    // version comes from the assembly that called this getter.
                    Version version = (ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.CurrentVersion : Assembly.GetCallingAssembly().GetName().Version);
                    _applicationVersionString = version.ToString(3);
                }
                return _applicationVersionString;
            }
        }

        /// <summary>
        /// Gets the server URL.
        /// </summary>
        /// <value>The server URL.</value>
        public static string ServerUrl
        {
            // As with every parameter property, a missing key gives null, because the
            // NameValueCollection indexer returns null for absent keys.
            get { return QueryStringParameters["serverUrl"]; }
        }

        /// <summary>
        /// Gets the filename.
        /// </summary>
        public static string Filename
        {
            get { return QueryStringParameters["itemName"]; }
        }

        /// <summary>
        /// Gets the language.
        /// </summary>
        public static string Language
        {
            get { return QueryStringParameters["language"]; }
        }

        /// <summary>
        /// Gets the map's horizontal listener line.
        /// </summary>
        public static string HorizontalLine
        {
            get { return QueryStringParameters["horizontalline"]; }
        }

        /// <summary>
        /// Gets the map's vertical listener line.
        /// </summary>
        public static string VerticalLine
        {
            get { return QueryStringParameters["verticalline"]; }
        }

        /// <summary>
        /// Gets the map's anchors.
        /// </summary>
        public static string Anchors
        {
            get { return QueryStringParameters["anchors"]; }
        }

        /// <summary>
        /// Gets the custom parameters of the Process Map that Edit Mode should keep when posting the Process Map back to the server.
        /// </summary>
        public static string CustomParameters
        {
            get
            {
                NameValueCollection parameters = QueryStringParameters;

                StringBuilder builder = new StringBuilder();
                // The string is rebuilt on every read from every launch parameter. Values are
                // URL-encoded again after ParseQueryString decoded them. E.g.
                // language=sv-SE and anchors=top give "language=sv-SE&anchors=top". No parameters
                // give "".
                foreach (string key in parameters.AllKeys)
                {
                    builder.AppendFormat("{0}={1}&", key, HttpUtility.UrlEncode(QueryStringParameters[key]));
                }
                // Every pair is written with a trailing '&', so the last one is trimmed off here.
                _customParameters = builder.ToString().TrimEnd('&');

                return _customParameters;
            }
        }

        /// <summary>
        /// Gets the Episerver page id.
        /// </summary>
        public static int PageId
        {
            get
            {
                int pageId;
                // A missing or non-numeric epiPageId falls through to 0; "168" gives 168 and "abc"
                // gives 0.
                if (int.TryParse(QueryStringParameters["epiPageId"], out pageId))
                    return pageId;

                return 0;
            }
        }

        /// <summary>
        /// Initializations this instance.
        /// </summary>
        public static void Initialize()
        {
            // Setup localization
            CultureInfo cultureInfo = (!string.IsNullOrEmpty(Language)) ? new CultureInfo(Language) : new CultureInfo("en");
            // Only the UI culture of the calling thread changes, so resource lookups follow the
            // language while CurrentCulture formatting stays as it was. A language name that
            // CultureInfo does not recognise throws above.
            Thread.CurrentThread.CurrentUICulture = cultureInfo;

            // Set base path for web service
            DataFactory.ProcessMapBasePath = ServerUrl;
        }

        /// <summary>
        /// Setups the authentication.
        /// </summary>
        /// <returns></returns>
        public static bool SetupAuthentication()
        {
            // The proxy is set up first so that the Ping made while checking Windows credentials
            // already goes through it.
            SetupProxy();

            // A non-empty cookieValue selects forms authentication, which returns true here
            // without contacting the server; exceptions from that method propagate to the caller.
            if (SetupFormsAuthentication())
            {
                Trace.WriteLine("Forms authentication is used");
            }
            else // Use windows authentication
            {
                Trace.WriteLine("Windows authentication should be used");
                // The logged-on user's credentials are tried first, before any dialog is shown.
                ICredentials newCredentials = CredentialCache.DefaultCredentials;

                NetworkCredential networkCredentials = newCredentials as NetworkCredential;
                if (networkCredentials != null)
                {
                    Trace.WriteLine("Credentials before first call to SetupWindowsCredentials " + networkCredentials.Domain + "\\" + networkCredentials.UserName + ":" + "****" + ":" + newCredentials.GetType().FullName);
                }

                // Loops until Ping succeeds. It leaves with false when the dialog is disabled or
                // cancelled, so the user can retry wrong credentials any number of times.
                while (!SetupWindowsCredentials(newCredentials))
                {
                    // When Context<EventArgs>.CurrentContext is set, no dialog is shown and a
                    // failed attempt ends authentication.
                    if (Context<EventArgs>.CurrentContext != null)
                    {
                        Trace.WriteLine("Login dialog disabled, authentication failed, aborting.");
                        return false;
                    }

                    // Fetch credentials from login dialog
                    Uri uri = new Uri(ServerUrl);
                    // The dialog shows only the host part of ServerUrl; a null ServerUrl makes the
                    // Uri constructor throw.
                    newCredentials = LoginDialog.PromptUserForCredentials(uri.DnsSafeHost);

                    if (newCredentials == null)
                    {
                        Trace.WriteLine("No credentials was retrieved from dialog, aborting");
                        return false;
                    }

                    networkCredentials = newCredentials as NetworkCredential;
                    if (networkCredentials != null)
                    {
                        Trace.WriteLine("Credentials before first call to SetupWindowsCredentials " + networkCredentials.Domain + "\\" + networkCredentials.UserName + ":" + "****" + ":" + newCredentials.GetType().FullName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets or sets the querystring parameters.
        /// </summary>
        /// <value>The querystring parameters.</value>
        internal static NameValueCollection QueryStringParameters
        {
            private get
            {
                // Built once: the first read fills the collection, and later reads return the same
                // instance until the setter replaces it.
                if (_queryStringParameters == null)
                {
                    _queryStringParameters = new NameValueCollection();

                    if (ApplicationDeployment.IsNetworkDeployed)
                    {
                        // A network-deployed launch without an activation address leaves the
                        // collection empty, so every parameter property returns null and PageId
                        // returns 0.
                        if (ApplicationDeployment.CurrentDeployment.ActivationUri != null)
                        {
                            string queryString = ApplicationDeployment.CurrentDeployment.ActivationUri.Query;
                            // ParseQueryString drops the leading '?' and URL-decodes the values.
                            _queryStringParameters = HttpUtility.ParseQueryString(queryString);
                        }
                    }
                    else // During development we fake ActivationUri
                    {
                        // These values apply when the host name matches none of the checks below.
                        // A match replaces the server, and in two cases also the page id.
                        string episerverServer = "http://pm-dev.example/Plugins/ProcessMap/";
                        string epiId = "12";

                        // Please add your development machine here
                        if (string.Equals(Dns.GetHostName(), @"DEVBOX-A", StringComparison.CurrentCultureIgnoreCase))
                        { episerverServer = "http://pm-dev.example/Plugins/ProcessMap/"; epiId = "168"; }

                        if (string.Equals(Dns.GetHostName(), @"DEVBOX-B", StringComparison.CurrentCultureIgnoreCase))
                        { episerverServer = "http://pm-dev.example/Plugins/ProcessMap/"; epiId = "164"; }

                        if (string.Equals(Dns.GetHostName(), @"DEVBOX-C", StringComparison.CurrentCultureIgnoreCase))
                        { episerverServer = "http://pm-dev.example/Plugins/ProcessMap/"; }

                        // No cookie parameters are added, so this path always ends up using
                        // Windows authentication.
                        _queryStringParameters.Add("serverUrl", episerverServer);
                        _queryStringParameters.Add("epiPageId", epiId);
                        _queryStringParameters.Add("itemName", "ProcessMap2.xml");
                        _queryStringParameters.Add("language", "sv-SE");
                        _queryStringParameters.Add("verticalline", "20");
                        _queryStringParameters.Add("horizontalline", "40");
                        _queryStringParameters.Add("anchors", "top,middle,bottom");
                    }
                }

                return _queryStringParameters;
            }
            // Replacing the collection changes what every property returns from then on.
            // ApplicationVersion is separate and keeps its cached string.
            set { _queryStringParameters = value; }
        }

        /// <summary>
        /// Setups the proxy.
        /// </summary>
        private static void SetupProxy()
        {
            // Installs the ProxyCredentials policy on AuthenticationManager so it applies to all
            // credential sending in the process.
            AuthenticationManager.CredentialPolicy = new ProxyCredentials();
            IWebProxy webProxy = WebRequest.GetSystemWebProxy();
            // The system proxy authenticates as the logged-on user, independent of the credentials
            // later used against the server.
            webProxy.Credentials = CredentialCache.DefaultCredentials;
            // Every DataFactory service call from here on uses this proxy.
            DataFactory.Instance.Proxy = webProxy;
        }

        /// <summary>
        /// Setups the forms authentication.
        /// </summary>
        /// <returns></returns>
        private static bool SetupFormsAuthentication()
        {
            string cookieName = QueryStringParameters["cookieName"];
            string cookieValue = QueryStringParameters["cookieValue"];

            // An absent or empty cookie value means forms authentication is not requested, and the
            // caller falls back to Windows credentials.
            if (string.IsNullOrEmpty(cookieValue)) return false;

            // Only null is rejected here; an empty cookie name is accepted.
            if (cookieName == null)
            {
                throw new ArgumentException("Parameter cookieName must have a value if Parameter cookieValue is set");
            }

            try
            {
                DataFactory.Instance.FormsAuthenticateCookieName = cookieName;
                DataFactory.Instance.FormsAuthenticateCookieValue = cookieValue;
                // The cookie path is the one FormsAuthentication reads from this process's
                // configuration.
                DataFactory.Instance.FormsAuthenticateCookiePath = FormsAuthentication.FormsCookiePath;  // Use the default
                // The cookie domain is the host of ServerUrl, without scheme, port or path; a null
                // or malformed URL throws here and is wrapped below.
                DataFactory.Instance.FormsAuthenticateCookieDomain = new Uri(ServerUrl).Host;
                // Clears any earlier Windows credentials so requests authenticate by the cookie
                // alone.
                DataFactory.Instance.Credentials = null; // Reset

                return true;
            }
            catch (Exception e)
            {
                // The message lists whatever cookie settings were assigned before the failure; the
                // original exception is kept as the inner exception.
                throw new AuthenticationException("Unable to authenticate using forms authentication. Cookie:" + DataFactory.Instance.FormsAuthenticateCookieName + ":" + DataFactory.Instance.FormsAuthenticateCookieValue + ", " + DataFactory.Instance.FormsAuthenticateCookiePath + ", " + DataFactory.Instance.FormsAuthenticateCookieDomain, e);
            }
        }

        /// <summary>
        /// Setups the windows credentials.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns></returns>
        private static bool SetupWindowsCredentials(ICredentials credentials)
        {
            if (credentials == null)
            {
                // A null here can only come from a caller passing null, because
                // SetupAuthentication returns before calling with a null dialog result.
                throw new ArgumentNullException("credentials");
            }

            // The credentials are stored before the Ping so the check uses them. They stay set
            // even when the check fails, until the next attempt overwrites them.
            DataFactory.Instance.Credentials = credentials;

            try
            {
                // Any exception from Ping counts as failed authentication; it is logged, not
                // rethrown, so the caller's loop can prompt again.
                DataFactory.Instance.DataService.Ping();
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(BaseException.ExceptionToString(e));
                return false;
            }
        }
    }
}
