/*
 * Backs the link-editor dialog's EPiServer page browser. On load it sets the forms sign-in cookie
 * passed in the query string. It then checks the "url" parameter and writes a startup script that
 * preselects either an EPiServer page target or an uploaded-file target in the dialog. Static
 * helpers build edit-mode URLs from the EPiServer UI setting.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;

namespace ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
	public class EPiServerBrowser : UserControl
	{
		private string _localPageDisplayValue;
		private string _localUnifiedFile;
		private string _localPageID;
		private string _localPageLinkURL;

		protected string LocalPageDisplayValue
		{
			get
			{
				return _localPageDisplayValue;
			}
		}

		protected string LocalUnifiedFile
		{
			get
			{
				return _localUnifiedFile;
			}
		}

		protected string LocalPageID
		{
			get
			{
				return _localPageID;
			}
		}

		protected string LocalPageLinkURL
		{
			get
			{
				return _localPageLinkURL;
			}
		}

		/// <summary>
		/// Starts from the configured UI URL, so a value such as "~/ui/" becomes "/ui/javascript/".
		/// </summary>
		public static string EpiScriptPath
		{
			get
			{
				return RemoveTilde(Settings.Instance.UIUrl + "javascript/");
			}
		}

		/// <summary>
		/// int.Parse throws when the parameter is not a number; zero or negative values fall back
		/// to "-1", while PageID and ParentID fall back to "0".
		/// </summary>
		protected string PageFolderID
		{
			get
			{
				if (Request["epiFolderId"] == null)
					return "-1";
				int pageFolderID = int.Parse(Request["epiFolderId"]);
				if (pageFolderID > 0)
					return pageFolderID + "";
				return "-1";
			}
		}

		protected string PageID
		{
			get
			{
				if (Request["epiPageId"] == null)
					return "0";
				int pageID = int.Parse(Request["epiPageId"]);
				if (pageID > 0)
					return pageID + "";
				else
					return "0";
			}
		}

		protected string ParentID
		{
			get
			{
				if (Request["epiParentPageId"] == null)
					return "0";
				int parentID = int.Parse(Request["epiParentPageId"]);
				if (parentID > 0)
					return parentID + "";
				return "0";
			}
		}

		public static string EditUrl
		{
			get
			{
				return RemoveTilde(Settings.Instance.UIUrl + "edit/");
			}
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			HttpCookie sso = new HttpCookie(Request.QueryString["cookieName"], Request.QueryString["cookieValue"]);
			// The cookie expires four hours after the request, using server local time.
			sso.Expires = DateTime.Now.AddHours(4);
			// Only the forms sign-in cookie that the launch URL hands on is set, no other cookie of the site.
			if (sso.Name == FormsAuthentication.FormsCookieName)
				Response.Cookies.Add(sso);
			string url = Request.QueryString["url"];
			// If the plug-in's ValidateURL rejects the value, nothing is preselected, but the
			// cookie set above still stands.
			if (!new EPiServerBeldaviaLinkEditorPlugin().ValidateURL(url))
				return;
			if (url != null)
			{
				// ParseUrl yields a page reference only for URLs that resolve to an EPiServer
				// page; any other URL goes to the file branch below.
				PageReference pageRef = PageReference.ParseUrl(url);
				if (pageRef != null && pageRef.ID != 0)
				{
					var page = DataFactory.Instance.GetPage(pageRef);
					var script = "document.getElementById('targetRadioEPiServer').checked = true;";
					// Shows the page name followed by its ID, for example "About us [42]", and
					// JavaScript-encodes both the name and the URL so they fit inside the quoted
					// script strings.
					script += "document.getElementById('episerverPageNameTarget').value = '" + HttpUtility.JavaScriptStringEncode(page.PageName) + " [" + pageRef.ID + "]';";
					script += "EPiServerBrowser_ValueInput('" + HttpUtility.JavaScriptStringEncode(url) + "');";
					script += "toggleTargetFields(document.getElementById('targetRadioEPiServer'));";
					ScriptManager.RegisterStartupScript(this, GetType(), "urlSetterScript", script, true);
				}
				else
				{
					// Anything that is not a known page is treated as an uploaded file, and the
					// URL-decoded value is shown in the upload field.
					var script = "document.getElementById('targetRadioEPiServerBeldaviaLinkEditorPlugin2').checked = true;";
					script += "document.getElementById('uploadTargetInput').value = '" + HttpUtility.JavaScriptStringEncode(HttpUtility.UrlDecode(url)) + "';";
					script += "toggleTargetFields(document.getElementById('targetRadioEPiServerBeldaviaLinkEditorPlugin2'));";
					ScriptManager.RegisterStartupScript(this, GetType(), "urlSetterScript", script, true);
				}
			}
		}

		public static string GetFileManagerBrowserUrl(string pageId, string folderId, string parentId)
		{
			// An empty or null folder ID becomes "0". Note that the query arguments are ordered
			// id, parentid, pagefolderid, not in the order of the method's parameters.
			return EditUrl + string.Format("FileManagerBrowser.aspx?id={0}&parentid={1}&pagefolderid={2}", pageId, parentId, string.IsNullOrEmpty(folderId) ? "0" : folderId);
		}

		/// <summary>
		/// Drops only the leading tilde of an app-relative path, so "~/ui/edit/" becomes
		/// "/ui/edit/"; other URLs pass through unchanged.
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
