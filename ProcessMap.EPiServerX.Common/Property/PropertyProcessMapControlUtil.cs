using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMapEditor.Data;

namespace ProcessMap.EpiserverX.Common.Property
{
    public static class PropertyProcessMapControlUtil
    {
        private const string CssLinkId = "ProcessMapCss", ScriptId = "ProcessMapScript";

        /// <summary>
        /// Adds the style sheet link (id ProcessMapCss) and the script extensionVirtualDir + "ProcessMap.js"
        /// (id ProcessMapScript) to the page head, once per page; a page without a server-side head gets nothing.
        /// </summary>
        public static void AddHeaderTags(HtmlHead header, string cssPath, string extensionVirtualDir)
        {
            if (header == null || header.Controls.Cast<Control>().Any(c => c.ID == CssLinkId))
            {
                return;
            }
            var link = new HtmlLink { ID = CssLinkId, Href = cssPath };
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            header.Controls.Add(link);
            var script = new HtmlGenericControl("script") { ID = ScriptId };
            script.Attributes["type"] = "text/javascript";
            script.Attributes["src"] = extensionVirtualDir + "ProcessMap.js";
            header.Controls.Add(script);
        }

        /// <summary>
        /// The URL that starts the editor client (ClickOnce) on a map file:
        /// {DataFactory.ProcessMapBasePath}/Client/ProcessMap.Client.application?serverUrl=…&amp;itemName=…
        /// &amp;epiPageId=…&amp;epiParentPageId=…[&amp;epiFolderId=…]&amp;language=…&amp;verticalline=…
        /// &amp;horizontalline=…[&amp;cookieName=…&amp;cookieValue=…], values URL-encoded. The language is
        /// the current UI culture when null; the cookie is the request's forms authentication cookie.
        /// </summary>
        public static string CreateProcessMapEditorUrl(int pageId, int parentId, int? folderId, string fileName, int verticalLine, int horizontalLine, string language)
        {
            string serverUrl = DataFactory.ProcessMapBasePath ?? BaseEPiUtil.ProcessMapExtensionVirtualDir;
            var url = new StringBuilder(serverUrl.TrimEnd('/') + "/Client/ProcessMap.Client.application?");
            Append(url, "serverUrl", serverUrl);
            Append(url, "itemName", fileName);
            Append(url, "epiPageId", pageId.ToString(CultureInfo.InvariantCulture));
            Append(url, "epiParentPageId", parentId.ToString(CultureInfo.InvariantCulture));
            if (folderId.HasValue)
            {
                Append(url, "epiFolderId", folderId.Value.ToString(CultureInfo.InvariantCulture));
            }
            Append(url, "language", language ?? CultureInfo.CurrentUICulture.Name);
            Append(url, "verticalline", verticalLine.ToString(CultureInfo.InvariantCulture));
            Append(url, "horizontalline", horizontalLine.ToString(CultureInfo.InvariantCulture));
            HttpCookie cookie = HttpContext.Current == null ? null : HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                Append(url, "cookieName", cookie.Name);
                Append(url, "cookieValue", cookie.Value);
            }
            return url.ToString().TrimEnd('&');
        }

        /// <summary>
        /// Appends name=value&amp;, the value escaped so that the URL may also sit in a quoted script string.
        /// </summary>
        private static void Append(StringBuilder url, string name, string value)
        {
            url.Append(name).Append('=').Append(Uri.EscapeDataString(value ?? "").Replace("'", "%27")).Append('&');
        }
    }
}
