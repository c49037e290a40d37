using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ProcessMap.Server.Common;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.Server
{
    public static class Drawer
    {
        private static readonly Regex MapFile = new Regex(@"^[\w\-.]+\.xml$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The item texts of the map XML joined with spaces ("" for an empty map).
        /// </summary>
        public static string GetMapText(string xml)
        {
            return string.Join(" ", ProcessMapDocument.Load(xml).Texts);
        }

        /// <summary>
        /// Makes the image map HTML of CreateProcessMapImageData unique on its page: the map is named
        /// (name and id) MapName and wrapped in <c>&lt;div id="{UniqueLayerId}_Layer" class="processMapLayer"&gt;</c>;
        /// an area whose href is the file name of another map ("abc.xml") gets
        /// <c>href="javascript:{OpenProcessMapName}('abc.xml')"</c>, and a script after the map defines
        /// that function as <c>ProcessMap_Open(mapName, layerId, fileName)</c>, which the plug-in's script
        /// file provides. Other hrefs stay as they are. HTML that is not well-formed is returned unchanged.
        /// </summary>
        public static string FixHtml(string html, HtmlMapHelper helper)
        {
            if (string.IsNullOrEmpty(html))
            {
                return "";
            }
            XElement map;
            try
            {
                map = XElement.Parse(html);
            }
            catch (XmlException)
            {
                return html;
            }
            string layerId = helper.UniqueLayerId + "_Layer";
            map.SetAttributeValue("name", helper.MapName);
            map.SetAttributeValue("id", helper.MapName);
            foreach (XElement area in map.Elements("area").Where(a => MapFile.IsMatch((string)a.Attribute("href") ?? "")))
            {
                area.SetAttributeValue("href", "javascript:" + helper.OpenProcessMapName + "('" + (string)area.Attribute("href") + "')");
            }
            var script = new XElement("script", new XAttribute("type", "text/javascript"),
                "function " + helper.OpenProcessMapName + "(fileName) { ProcessMap_Open('" + helper.MapName + "', '" + layerId + "', fileName); }");
            return new XElement("div", new XAttribute("id", layerId), new XAttribute("class", "processMapLayer"), map, script)
                .ToString(SaveOptions.DisableFormatting);
        }
    }
}
