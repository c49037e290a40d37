// Stand-in for IIS Windows authentication (not available under Mono's web server): web service
// requests without a valid forms ticket must sign in with HTTP Basic credentials that the
// "episerver.windowsUsers" section of web.config lists (a NameValueSectionHandler: user = password).
using System;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Configuration;

namespace EPiServer.Security
{
    public class WindowsSignInModule : IHttpModule
    {
        private const string Challenged = "EPiServer.Security.WindowsSignInModule";

        public void Init(HttpApplication application)
        {
            application.PostAuthenticateRequest += OnPostAuthenticateRequest;
            application.EndRequest += OnEndRequest;
        }

        private static void OnPostAuthenticateRequest(object sender, EventArgs e)
        {
            var context = ((HttpApplication)sender).Context;
            if (!context.Request.Path.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase) || (context.User != null && context.User.Identity.IsAuthenticated))
                return;
            string user = CheckBasic(context.Request.Headers["Authorization"]);
            if (user != null)
            {
                context.User = new GenericPrincipal(new GenericIdentity(user, "Basic"), new string[0]);
                return;
            }
            context.Items[Challenged] = true;
            ((HttpApplication)sender).CompleteRequest();
        }

        /// <summary>The forms module turns a 401 into a redirect to its login page; the web service wants the challenge.</summary>
        private static void OnEndRequest(object sender, EventArgs e)
        {
            var context = ((HttpApplication)sender).Context;
            if (context.Items[Challenged] == null)
                return;
            context.Response.ClearHeaders();
            context.Response.ClearContent();
            context.Response.RedirectLocation = null;
            context.Response.StatusCode = 401;
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProcessMap\"");
            context.Response.Write("Sign in with a Windows account.");
        }

        /// <summary>The user name of valid "Basic base64(user:password)" credentials, else null.</summary>
        private static string CheckBasic(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string pair;
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
            catch (FormatException) { return null; }
            int colon = pair.IndexOf(':');
            var users = WebConfigurationManager.GetSection("episerver.windowsUsers") as NameValueCollection;
            if (colon <= 0 || users == null)
                return null;
            string name = pair.Substring(0, colon), password = users[name];
            return password != null && password == pair.Substring(colon + 1) ? name : null;
        }

        public void Dispose()
        {
        }
    }
}
