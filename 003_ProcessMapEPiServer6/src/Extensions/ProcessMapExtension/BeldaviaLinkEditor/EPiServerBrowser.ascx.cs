/*
 * Code-behind for a link-picker control. It gives the markup the incoming page, parent and folder
 * IDs and the CMS edit and script URLs. On load it sets the sign-in cookie passed in the query
 * string, then pre-selects a link target in the client form from the url parameter. A URL that
 * resolves to a CMS page fills the page-name field with the page's name and ID, and any other URL
 * goes into the upload target field.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.PlugIn;

namespace ProcessMap.EPiServer6.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
    public class EPiServerBrowser : UserControl
    {
        private string _localPageDisplayValue;
        private string _localUnifiedFile;
        private string _localPageID;
        private string _localPageLinkURL;

        protected string LocalPageDisplayValue
        {
            get { return _localPageDisplayValue; }
        }

        protected string LocalUnifiedFile
        {
            get { return _localUnifiedFile; }
        }

        protected string LocalPageID
        {
            get { return _localPageID; }
        }

        protected string LocalPageLinkURL
        {
            get { return _localPageLinkURL; }
        }

        /// <summary>
        /// Joins the UI URL with "javascript/" and strips a leading "~" so the browser receives a
        /// root-relative path.
        /// </summary>
        public static string EpiScriptPath
        {
            get
            {
                return RemoveTilde(Settings.Instance.UIUrl + "javascript/");
            }
        }
        
        protected string PageFolderID
        {
            get
            {
                // A missing or non-positive epiFolderId gives "-1"; a non-numeric value makes
                // int.Parse throw.
                if (Request["epiFolderId"] == null)
                {
                    return "-1";
                }
                int folderId = int.Parse(Request["epiFolderId"]);
                if (folderId > 0)
                {
                    return folderId.ToString();
                }
                return "-1";
            }
        }
        
        protected string PageID
        {
            get
            {
                // A missing or non-positive epiPageId gives "0", so "-5" becomes "0" while "12"
                // stays "12"; a non-numeric value throws.
                if (Request["epiPageId"] == null)
                {
                    return "0";
                }
                int pageId = int.Parse(Request["epiPageId"]);
                if (pageId > 0)
                {
                    return pageId.ToString();
                }
                return "0";
            }
        }

        protected string ParentID
        {
            get
            {
                // Same rule as PageID, applied to epiParentPageId.
                if (Request["epiParentPageId"] == null)
                {
                    return "0";
                }
                int parentId = int.Parse(Request["epiParentPageId"]);
                if (parentId > 0)
                {
                    return parentId.ToString();
                }
                return "0";
            }
        }

        #region URL's (cached)
        public static string EditUrl
        {
            get
            {
                return RemoveTilde(Settings.Instance.UIUrl + "edit/");
            }
        }
        #endregion

        protected void Page_Load(object sender, EventArgs e)
        {
            // Sets the forms sign-in cookie that the launch URL hands on, and no other cookie of the site.
            var setCookie = new HttpCookie(Request.QueryString["cookieName"], Request.QueryString["cookieValue"]);
            // The cookie expires four hours after the current server local time.
            setCookie.Expires = DateTime.Now.AddHours(4);
            if (setCookie.Name == FormsAuthentication.FormsCookieName)
                Response.Cookies.Add(setCookie);

            var pluginInstance = new EPiServerBeldaviaLinkEditorPlugin();
            var receivedUrl = Request.QueryString["url"];
            // A URL the plug-in rejects leaves the form as it is, with no script registered.
            if (!pluginInstance.ValidateURL(receivedUrl))
            {
                return;
            }

            // Without a url parameter nothing is pre-selected.
            if (receivedUrl != null)
            {
                var pr = PageReference.ParseUrl(receivedUrl);
                // An ID of 0 means the URL is not a link to a CMS page, so it goes to the upload
                // field below.
                if (pr != null && pr.ID != 0)
                {
                    PageData pd = EPiServer.DataFactory.Instance.GetPage(pr);
                    string script = "document.getElementById('targetRadioEPiServer').checked = true;";
                    // The field shows the page name and ID, for example "Products [42]"; both
                    // values are JavaScript-string encoded so quotes in them cannot end the
                    // literal.
                    script += "document.getElementById('episerverPageNameTarget').value = " + "'" + HttpUtility.JavaScriptStringEncode(pd.PageName) + " [" + pr.ID + "]'" + ";";
                    script = script + "EPiServerBrowser_ValueInput('" + HttpUtility.JavaScriptStringEncode(receivedUrl) + "');";
                    script += "toggleTargetFields(document.getElementById('targetRadioEPiServer'));";
                    // Returning here means only one script is registered under the key
                    // "urlSetterScript".
                    ScriptManager.RegisterStartupScript(this, GetType(), "urlSetterScript", script, true);
                    return;
                }

                string setRadioAndText = "document.getElementById('targetRadioEPiServerBeldaviaLinkEditorPlugin2').checked = true;";
                // The URL is decoded before display, so "%20" shows as a space, and then encoded
                // for the script literal.
                setRadioAndText += "document.getElementById('uploadTargetInput').value = " + "'" + HttpUtility.JavaScriptStringEncode(HttpUtility.UrlDecode(receivedUrl)) + "'" + ";";
                setRadioAndText += "toggleTargetFields(document.getElementById('targetRadioEPiServerBeldaviaLinkEditorPlugin2'));";
                ScriptManager.RegisterStartupScript(this, GetType(), "urlSetterScript", setRadioAndText, true);
            }
        }

        /// <summary>
        /// The query order is id, parentid, pagefolderid, which differs from the parameter order;
        /// an empty folderId becomes "0". For ("5", "", "3") the query is
        /// "id=5&amp;parentid=3&amp;pagefolderid=0".
        /// </summary>
        public static string GetFileManagerBrowserUrl(string pageId, string folderId, string parentId)
        {
                return EditUrl + string.Format("FileManagerBrowser.aspx?id={0}&parentid={1}&pagefolderid={2}", pageId, parentId, string.IsNullOrEmpty(folderId) ? "0" : folderId);
        }
        
        /// <summary>
        /// Removes only the "~" of a leading "~/" and keeps the slash, so "~/ui/edit/" becomes
        /// "/ui/edit/".
        /// </summary>
        private static string RemoveTilde(string url)
        {
            if (url.StartsWith("~/"))
            {
                return url.Substring(1);
            }
            return url;
        }
    }
}
