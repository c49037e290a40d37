using System;
using System.Web;
using EPiServer.Core;
using ProcessMap.EPiServer7.Common.Core;
using ProcessMap.EPiServer7.Common.Plugins.ProcessMap;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.Server;
using ProcessMap.Server.Common;

namespace ProcessMap.EPiServer7.Common
{
    /// <summary>
    /// The value of a map property, stored as the map's file name optionally followed by "|" and the
    /// map text, e.g. "abc.xml| Start End" (as text it is the file name); and the HTML that shows a map.
    /// </summary>
    [Serializable]
    public class ProcessMapDataType
    {
        private readonly string _value;

        private ProcessMapDataType(string value)
        {
            _value = value.Trim();
        }

        /// <summary>
        /// The file name: the part before any "|".
        /// </summary>
        public string Filename
        {
            get { return (_value.Contains("|") ? _value.Substring(0, _value.IndexOf('|')) : _value).Trim(); }
        }

        /// <summary>
        /// The stored text, file name and map text.
        /// </summary>
        internal string Text
        {
            get { return _value; }
        }

        /// <summary>
        /// The value of a stored text; null for an empty or blank text (no map).
        /// </summary>
        public static ProcessMapDataType Parse(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new ProcessMapDataType(value);
        }

        /// <summary>
        /// The map image of the file (the published rendering for a published version, else the
        /// pending one) with its clickable areas, made unique on the page by clientId; "" when there
        /// is no such map.
        /// </summary>
        public static string GetHtml(string filename, VersionStatus status, string clientId)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return "";
            }
            ProcessMapImageData data = DataService.Instance.GetProcessMapImageData((status == VersionStatus.Published ? "published__" : "pending__") + filename);
            if (data == null)
            {
                return "";
            }
            var htmlMap = new HtmlMapHelper { MapName = clientId + "_Map", OpenProcessMapName = clientId + "_LoadProcessMap", UniqueLayerId = clientId };
            string altText = string.IsNullOrEmpty(data.AltText) ? BaseEPiUtil.Configuration.AltText : data.AltText;
            return "<img src=\"" + HttpUtility.HtmlAttributeEncode(data.ImageUrl) + "\" alt=\"" + HttpUtility.HtmlAttributeEncode(altText)
                + "\" usemap=\"#" + htmlMap.MapName + "\" />" + Drawer.FixHtml(data.Html, htmlMap);
        }

        /// <summary>
        /// The style sheet link and the script (ProcessMap.js of the plug-in's folder) for the head of a page with maps.
        /// </summary>
        public static string GetHeaderLinks()
        {
            return "<link id=\"ProcessMapCss\" rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(BaseEPiUtil.Configuration.CssPath) + "\" />"
                + "<script id=\"ProcessMapScript\" type=\"text/javascript\" src=\"" + EPiUtil.ProcessMapExtensionVirtualDir + "ProcessMap.js\"></script>";
        }

        public override string ToString()
        {
            return Filename;
        }
    }
}
