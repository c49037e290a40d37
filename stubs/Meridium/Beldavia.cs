// Stand-in for the maker's Beldavia utility library, its licence runtime (a licence server, which
// is not available here: the check always refuses) and the BeldaviaLinkEditor plug-in interface;
// also the Meridium.* names of the same members. Only what ProcessMap calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Beldavia
{
    public static class UriUtil
    {
        /// <summary>The URL or path with one "/" at its end ("" gives "/").</summary>
        public static string EnsureSlashAtEnd(string url)
        {
            return (url ?? "").EndsWith("/") ? url : url + "/";
        }
    }

    public static class StringUtil
    {
        /// <summary>The integer in the text, or 0 when it holds none.</summary>
        public static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }
    }
}

namespace Beldavia.License
{
    public static class LicenseRuntime
    {
        /// <summary>Always throws: there is no licence server to grant a licence.</summary>
        public static void ValidateLicense(object product = null)
        {
            throw new InvalidOperationException("No valid licence for " + (product ?? "ProcessMap")
                + ": this installation has no licence server (stand-in licence runtime, which always refuses).");
        }
    }
}

namespace Meridium
{
    public static class UriUtil
    {
        /// <summary>The URL or path with one "/" at its end.</summary>
        public static string EnsureSlashAtEnd(string url)
        {
            return Beldavia.UriUtil.EnsureSlashAtEnd(url);
        }
    }
}

namespace Meridium.License
{
    public static class LicenseRuntime
    {
        /// <summary>Always throws, as Beldavia.License.LicenseRuntime does.</summary>
        public static void ValidateLicense(object product = null)
        {
            Beldavia.License.LicenseRuntime.ValidateLicense(product);
        }
    }
}

namespace Meridium.Collections.Generic
{
    /// <summary>A dictionary that XmlSerializer writes as &lt;Item&gt;&lt;Key/&gt;&lt;Value/&gt;&lt;/Item&gt; elements.</summary>
    public class XmlSerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private static readonly XmlSerializer KeySerializer = new XmlSerializer(typeof(TKey), new XmlRootAttribute("Key"));
        private static readonly XmlSerializer ValueSerializer = new XmlSerializer(typeof(TValue), new XmlRootAttribute("Value"));

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (empty)
            {
                return;
            }
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                reader.ReadStartElement("Item");
                var key = (TKey)KeySerializer.Deserialize(reader);
                var value = (TValue)ValueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                Add(key, value);
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("Item");
                KeySerializer.Serialize(writer, pair.Key);
                ValueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
            }
        }
    }
}

namespace BeldaviaLinkEditor
{
    /// <summary>How the link editor shows a plug-in: as a tab, or as a user control (.ascx) file.</summary>
    public enum BeldaviaLinkEditorPluginType
    {
        TAB_PLUGIN,
        ASCXFile
    }

    /// <summary>What a plug-in serves: the link areas of a map, or link references.</summary>
    public enum BeldaviaLinkEditorPluginTargetArea
    {
        AREAS,
        ReferenceSource
    }

    /// <summary>A plug-in of the link editor: a tab with a control that picks a URL.</summary>
    public interface IBeldaviaLinkEditorPlugin
    {
        BeldaviaLinkEditorPluginType PluginType { get; }
        BeldaviaLinkEditorPluginTargetArea TargetArea { get; }
        string UniquePluginName { get; }
        string ShortDescription { get; }
        string DisplayValue { get; }
        string DisplayValueID { get; }
        string ControlButton { get; }
        string ControlButtonID { get; }
        string CustomScripts { get; }
        string InitializingScriptCalls { get; }
        string CustomInvisibleHTML { get; }
        string ValueInputID { get; }
        string TabName { get; }
        Control CustomTabControl { get; }

        bool ValidateURL(string url);
    }
}
