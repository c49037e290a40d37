using System;
using Meridium.Collections.Generic;

namespace ProcessMapEditor.Data
{
    /// <summary>
    /// What a map item's link can point at in the CMS: a file or folder, a page, or another map.
    /// </summary>
    public enum ContentLinkType
    {
        File,
        Page,
        ProcessMap
    }

    /// <summary>
    /// A file, folder or page as a link browser lists it: Id is a virtual path or a page id, Url what
    /// a link to it holds; Information holds extra facts to show (e.g. created, changed).
    /// </summary>
    [Serializable]
    public class ContentLink
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Url { get; set; }

        public string Type { get; set; }

        public bool HasChildren { get; set; }

        public XmlSerializableDictionary<string, string> Information { get; set; }
    }

    /// <summary>
    /// A found file, folder, page or map with the chain of its parents, so that a browser can open
    /// the tree down to it.
    /// </summary>
    [Serializable]
    public class ContentLinkReference
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public ContentLinkReference Parent { get; set; }
    }
}
