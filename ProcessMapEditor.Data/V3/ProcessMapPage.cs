using System;

namespace ProcessMapEditor.Data.V3
{
    /// <summary>
    /// A CMS page language version holding a map, as the web service lists them to the editor.
    /// </summary>
    [Serializable]
    public class ProcessMapPage
    {
        public string Language { get; set; }

        public string PropertyName { get; set; }

        public string PageName { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Names of the page's ancestors below the root, each followed by "/".
        /// </summary>
        public string BreadCrumb { get; set; }
    }
}
