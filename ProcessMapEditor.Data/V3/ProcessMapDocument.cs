using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace ProcessMapEditor.Data.V3
{
    /// <summary>
    /// The map XML: items (sizes in millimetres) and links between them, e.g.
    /// <c>&lt;ProcessMap&gt;&lt;Item Id="1" X="10" Y="10" Width="40" Height="20" Template="Default"
    /// Link="/page/"&gt;Start&lt;/Item&gt;&lt;Link From="1" To="2" Head="Triangle"/&gt;&lt;/ProcessMap&gt;</c>.
    /// Template names a <see cref="Templates"/> entry, Link is the item's target (a URL, or the file
    /// name of another map such as "abc.xml"), Head names an ArrowHeads member.
    /// </summary>
    [XmlRoot("ProcessMap")]
    public class ProcessMapDocument
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ProcessMapDocument));

        [XmlElement("Item")]
        public List<ProcessMapItem> Items { get; set; } = new List<ProcessMapItem>();

        [XmlElement("Link")]
        public List<ProcessMapLink> Links { get; set; } = new List<ProcessMapLink>();

        /// <summary>
        /// The item texts with white space collapsed, empty ones left out.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<string> Texts
        {
            get { return Items.Select(i => Regex.Replace(i.Text ?? "", @"\s+", " ").Trim()).Where(t => t.Length > 0); }
        }

        /// <summary>
        /// Parses map XML; a null or blank string gives an empty map.
        /// </summary>
        public static ProcessMapDocument Load(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return new ProcessMapDocument();
            }
            using (var reader = new StringReader(xml))
            {
                return (ProcessMapDocument)Serializer.Deserialize(reader);
            }
        }
    }

    public class ProcessMapItem
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public float X { get; set; }

        [XmlAttribute]
        public float Y { get; set; }

        [XmlAttribute]
        public float Width { get; set; } = 40f;

        [XmlAttribute]
        public float Height { get; set; } = 20f;

        [XmlAttribute]
        public string Template { get; set; }

        [XmlAttribute]
        public string Link { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// A line from one item to another; Head is null for the default arrow head.
    /// </summary>
    public class ProcessMapLink
    {
        [XmlAttribute]
        public string From { get; set; }

        [XmlAttribute]
        public string To { get; set; }

        [XmlAttribute]
        public string Head { get; set; }
    }
}
