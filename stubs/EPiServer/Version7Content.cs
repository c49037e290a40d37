// Stand-in for the EPiServer 7 host (not available here): content references, IContent, the
// content event, the edit-time state of properties and the property settings types, beside the
// page API of the other versions; only what the EPiServer 7 plug-in and the example host use.
using System;
using System.IO;
using System.Web.UI;
using EPiServer.Web.Hosting;

namespace EPiServer.Core
{
    /// <summary>A piece of content ("5") or one of its versions ("5_12").</summary>
    [Serializable]
    public class ContentReference
    {
        public ContentReference(int id, int workId = 0)
        {
            ID = id;
            WorkID = workId;
        }

        public int ID { get; private set; }
        public int WorkID { get; private set; }
    }

    public interface IContent
    {
        string Name { get; }
        ContentReference ContentLink { get; }
        Guid ContentGuid { get; }
        PropertyDataCollection Property { get; }
    }

    public class ContentEventArgs : EventArgs
    {
        public ContentEventArgs(IContent content)
        {
            Content = content;
        }

        public IContent Content { get; private set; }
    }

    /// <summary>EPiServer 7: a page is content; its Guid holds its id.</summary>
    public partial class PageData : IContent
    {
        public string Name { get { return PageName; } }
        public ContentReference ContentLink { get { return new ContentReference(PageLink.ID, PageLink.WorkID); } }
        public Guid ContentGuid { get { return new Guid(PageLink.ID, 0, 0, new byte[8]); } }

        /// <summary>The folder "{PageFolderID}/" of the page folder provider, or null when it (or the page's folder id) has none.</summary>
        public UnifiedDirectory GetPageDirectory(bool createIfNotExist)
        {
            var provider = VirtualPathHandler.PageFolderProvider as VirtualPathUnifiedProvider;
            if (provider == null || this["PageFolderID"] == null)
                return null;
            string path = provider.VirtualPathRoot + this["PageFolderID"] + "/";
            if (createIfNotExist)
                Directory.CreateDirectory(provider.MapPath(path));
            return provider.GetDirectory(path) as UnifiedDirectory;
        }
    }

    /// <summary>EPiServer 7: the collection the property is shown in (the shell adds the icontent_* values) and whether it changed since it was stored.</summary>
    public abstract partial class PropertyData
    {
        public PropertyDataCollection Parent { get; set; }
        public bool IsModified { get; set; }
    }

    /// <summary>A reference to content, as the shell gives an edited content's icontent_contentlink and icontent_parentlink.</summary>
    [Serializable]
    public class PropertyContentReference : PropertyData
    {
        private ContentReference _value;

        public override object Value
        {
            get { return IsNull ? null : _value; }
            set { ThrowIfReadOnly(); SetPropertyValue(value, () => { _value = (ContentReference)value; Modified(); }); }
        }

        public override PropertyDataType Type { get { return PropertyDataType.PageReference; } }
        public override Type PropertyValueType { get { return typeof(ContentReference); } }

        public override PropertyData ParseToObject(string value)
        {
            var p = new PropertyContentReference();
            p.ParseToSelf(value);
            return p;
        }

        public override void ParseToSelf(string value)
        {
            Value = string.IsNullOrEmpty(value) ? null : new ContentReference(int.Parse(value));
        }
    }
}

namespace EPiServer
{
    /// <summary>
    /// EPiServer 7: SavedContent follows SavedPage (and CreatedPage) with the stored version, which
    /// these handlers may still change: it turns read-only after them.
    /// </summary>
    public partial class DataFactory
    {
        public event EventHandler<Core.ContentEventArgs> SavedContent;
    }
}

namespace EPiServer.Core.PropertySettings
{
    public interface IPropertySettings
    {
        IPropertySettings GetDefaultValues();
    }

    public abstract class PropertySettingsBase : IPropertySettings
    {
        public abstract IPropertySettings GetDefaultValues();
    }

    /// <summary>Names the settings class of a property type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PropertySettingsAttribute : Attribute
    {
        public PropertySettingsAttribute(Type settingsType)
        {
            SettingsType = settingsType;
        }

        public Type SettingsType { get; private set; }
    }

    /// <summary>Names the control that edits a settings class in admin mode.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PropertySettingsUIAttribute : Attribute
    {
        public Type AdminControl { get; set; }
    }

    public abstract class PropertySettingsControlBase : Control
    {
        public abstract void LoadSettingsUI(IPropertySettings settings);
        public abstract void UpdateSettings(IPropertySettings settings);
    }
}

namespace EPiServer.PlugIn
{
    /// <summary>EPiServer 7: marks a PropertyData class as a property type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PropertyDefinitionTypePlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}

namespace EPiServer.Core.Html
{
    /// <summary>Holds the namespace's place (its HTML helpers are not used here).</summary>
    internal static class Namespace
    {
    }
}

namespace EPiServer.Data.Dynamic
{
    /// <summary>Stores the class in the dynamic data store.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyRemapStore { get; set; }
    }
}

namespace EPiServer.Web.PropertyControls
{
    /// <summary>EPiServer 7: on-page edit shows the property as in view mode, in an element named by CustomTagName.</summary>
    public partial class PropertyDataControl
    {
        public string CustomTagName { get; set; }

        public virtual void CreateOnPageEditControls()
        {
            CreateDefaultControls();
        }
    }
}
