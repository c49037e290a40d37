/*
 * Code-behind for the link editor's EPiServer tab. On load it copies the forms sign-in cookie from
 * the query string and checks the passed url with the plugin's ValidateURL. It then registers a
 * startup script that preselects one of two options. For an EPiServer page it ticks that option
 * and shows the page name and ID. Otherwise it ticks the upload option and fills in the decoded
 * URL. Properties read page and parent IDs from the request and expose paths from EPiServer
 * configuration for the markup. JsEncode escapes every value placed inside the generated script
 * strings.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using EPiServer.Core;
using ProcessMap.EPiServer4.Extensions.ProcessMapExtension;
using EPiServer.Security;

namespace ProcessMap.EPiServer4.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
    public class EPiServerBrowser : System.Web.UI.UserControl
    {
        private string _localPageDisplayValue;

        protected string LocalPageDisplayValue
        {
            get { return _localPageDisplayValue; }
        }

        private string _localUnifiedFile;

        protected string LocalUnifiedFile
        {
            get { return _localUnifiedFile; }
        }

        private string _localPageID;

        protected string LocalPageID
        {
            get { return _localPageID; }
        }

        private string _localPageLinkURL;

        protected string LocalPageLinkURL
        {
            get { return _localPageLinkURL; }
        }

        public static String EpiScriptPath
        {
            get { return EPiServer.Global.EPConfig.HostUrl + "/util/javascript/"; }
        }

        protected String PageFolderID
        {
            get
            {
                // Fixed at "-1" for every request.
                return "-1";
            }
        }

        protected String PageID
        {
            get
            {
                if (Request["epiPageId"] == null)
                {
                    return "0";
                }
                else
                {

                    // A missing epiPageId gives "0", and so does a parsed value of zero or less:
                    // "-4" gives "0" and "12" gives "12". Int32.Parse throws on a non-numeric
                    // value such as "abc".
                    int i = Int32.Parse(Request["epiPageId"]);
                    if (i > 0)
                    {
                        return i + "";
                    }
                    else
                    {
                        return "0";
                    }
                }
            }
        }

        protected String ParentID
        {
            get
            {
                if (Request["epiParentPageId"] == null)
                {
                    return "0";
                }
                else
                {

                    // Same rule as PageID, read from epiParentPageId.
                    int i = Int32.Parse(Request["epiParentPageId"]);
                    if (i > 0)
                    {
                        return i + "";
                    }
                    else
                    {
                        return "0";
                    }
                }
            }
        }

        public static String EditUrl
        {
            get { return EPiServer.Global.EPConfig.EditUrl; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            HttpCookie cookie = new HttpCookie(Request.QueryString["cookieName"], Request.QueryString["cookieValue"]);
            // The cookie takes its name and value from the cookieName and cookieValue query values
            // and expires four hours after this request.
            cookie.Expires = DateTime.Now.AddHours(4);
            // Only the forms sign-in cookie that the launch URL hands on is set, no other cookie of the site.
            if (cookie.Name == FormsAuthentication.FormsCookieName)
                Response.Cookies.Add(cookie);

            // URL passed in according to plugin spec
            String url = Request.QueryString["url"];

            // A null, empty or non-slash-leading url ends the load here, so no script is
            // registered and the form keeps its defaults. Past this point url is non-empty and
            // starts with "/".
            if (!new EPiServerBeldaviaLinkEditorPlugin().ValidateURL(url))
            {
                return;
            }
            
            if (url != null)
            {
                // Check if we received an EPiServer link
                PageReference pageLink = PageReference.ParseUrl(url);

                // A nonzero page ID takes the EPiServer page branch. An ID of 0 treats the URL as
                // an upload target instead.
                if (pageLink.ID != 0)
                {
                    //EPiServer link
                    PageData pd = EPiServer.Global.EPDataFactory.GetPage(pageLink, AccessControlList.NoAccess);

                    // Ticks the EPiServer option and shows the page as "Name [ID]", for example
                    // "Start [5]". It then stores the URL through EPiServerBrowser_ValueInput,
                    // defined in the plugin's CustomScripts.
                    String script = "document.getElementById('targetRadioEPiServer').checked = true;";
                    script += "document.getElementById('episerverPageNameTarget').value = '"
                            + JsEncode(pd.PageName) + " [" + pageLink.ID + "]';";
                    script += "EPiServerBrowser_ValueInput('" + JsEncode(url) + "');";

                    // Both branches register under the same key "urlSetterScript", and only one of
                    // them runs on each load.
                    ScriptManager.RegisterStartupScript(
                        this, this.GetType(), "urlSetterScript", script, true);
                }
                else
                {
                    String script = "document.getElementById('targetRadioEPiServerBeldaviaLinkEditorPlugin2').checked = true;";
                    // The upload branch URL-decodes before JavaScript-encoding, so
                    // "/files/a%20b.pdf" appears as "/files/a b.pdf".
                    script += "document.getElementById('uploadTargetInput').value = '"
                            + JsEncode(HttpUtility.UrlDecode(url)) + "';";

                    ScriptManager.RegisterStartupScript(
                        this, this.GetType(), "urlSetterScript", script, true);
                }
            }
        }

        public static String GetFileManagerBrowserUrl(String pageID, String folderID, String parentID)
        {
            // Example: with folderID "-1" this gives EditUrl followed by
            // "FileManagerBrowser.aspx?folderId=-1".
            return EditUrl + "FileManagerBrowser.aspx?folderId=" + folderID;
        }
        
        private static String RemoveTilde(String url)
        {
            // Only a leading "~/" loses its tilde, so "~/docs/a.pdf" becomes "/docs/a.pdf". Other
            // strings come back unchanged, and null throws.
            if (url.StartsWith("~/"))
            {
                return url.Substring(1);
            }
            return url;
        }

        private static string JsEncode(string value)
        {
            if (value == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '/' || c == '-' || c == ' ')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
            }
            return sb.ToString();
        }
    }
}
