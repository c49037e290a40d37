namespace ProcessMap.Server.Common
{
    /// <summary>
    /// Names that make one map's HTML unique on its page; see Drawer.FixHtml.
    /// </summary>
    public class HtmlMapHelper
    {
        /// <summary>
        /// The map's name, which the image's usemap points to.
        /// </summary>
        public string MapName { get; set; }

        /// <summary>
        /// Name of the JavaScript function that areas linking to another map call.
        /// </summary>
        public string OpenProcessMapName { get; set; }

        /// <summary>
        /// Prefix of the element ids of this map (the layer is UniqueLayerId + "_Layer").
        /// </summary>
        public string UniqueLayerId { get; set; }
    }
}
