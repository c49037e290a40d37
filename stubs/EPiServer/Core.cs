// Stand-in for the EPiServer CMS host (not available here): pages, page references and property
// values of EPiServer.Core, only the members that the ProcessMap plug-ins and the example host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Web.PropertyControls;

namespace EPiServer.Core
{
    public enum VersionStatus { NotCreated, CheckedOut, CheckedIn, Published, PreviouslyPublished, Rejected }

    public enum PagePublishedStatus { Ignore, Published, PublishedIgnoreDates }

    public enum PropertyDataType { Boolean, Number, FloatNumber, PageType, PageReference, Date, String, LongString }

    /// <summary>A page ("5") or one of its versions ("5_12").</summary>
    [Serializable]
    public class PageReference
    {
        public PageReference(int id) : this(id, 0) { }

        public PageReference(int id, int workId)
        {
            ID = id;
            WorkID = workId;
        }

        public PageReference(string link)
        {
            var parts = (link ?? "0").Split('_');
            ID = int.Parse(parts[0]);
            WorkID = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        }

        public int ID { get; private set; }
        public int WorkID { get; private set; }

        /// <summary>
        /// A new reference on each call, unlike EPiServer's one shared EmptyReference; == and
        /// Equals still match them, as they compare ID and WorkID, but ReferenceEquals does not.
        /// </summary>
        public static PageReference EmptyReference { get { return new PageReference(0); } }
        public static PageReference StartPage { get { return new PageReference(Configuration.Settings.Instance.PageStartId); } }
        public static PageReference RootPage { get { return new PageReference(Configuration.Settings.Instance.PageRootId); } }

        public static bool IsNullOrEmpty(PageReference link)
        {
            return link == null || link.ID == 0;
        }

        /// <summary>The page that a URL with "id=5" or "id=5_12" in its query names, else EmptyReference.</summary>
        public static PageReference ParseUrl(string url)
        {
            int q = (url ?? "").IndexOf('?');
            string id = q < 0 ? null : HttpUtility.ParseQueryString(url.Substring(q + 1))["id"];
            int n;
            return id != null && int.TryParse(id.Split('_')[0], out n) ? new PageReference(id) : EmptyReference;
        }

        public static bool operator ==(PageReference a, PageReference b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(PageReference a, PageReference b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            var other = obj as PageReference;
            return other != null && other.ID == ID && other.WorkID == WorkID;
        }

        public override int GetHashCode()
        {
            return ID * 397 ^ WorkID;
        }

        public override string ToString()
        {
            return WorkID == 0 ? ID.ToString() : ID + "_" + WorkID;
        }
    }

    /// <summary>One language branch of one version of a page, with its property values.</summary>
    [Serializable]
    public partial class PageData
    {
        public PageData()
        {
            Property = new PropertyDataCollection();
            Property.Add(new PropertyString { Name = "PageName" });
        }

        public PropertyDataCollection Property { get; private set; }
        public PageReference PageLink { get; set; }
        public PageReference ParentLink { get; set; }
        public int PageTypeID { get; set; }
        public string LanguageBranch { get; set; }
        public string LanguageID { get { return LanguageBranch; } }
        public VersionStatus Status { get; set; }

        public string PageName
        {
            get { return Property["PageName"].Value as string; }
            set { Property["PageName"].Value = value; }
        }

        /// <summary>The value of the named property, or null.</summary>
        public object this[string name]
        {
            get { return Property[name] == null ? null : Property[name].Value; }
        }

        /// <summary>True while the language branch has no published version.</summary>
        public bool PendingPublish
        {
            get { return !DataAbstraction.PageVersion.List(PageLink, LanguageBranch).Any(v => v.Status == VersionStatus.Published); }
        }

        public string LinkURL
        {
            get
            {
                var pageType = DataAbstraction.PageType.Load(PageTypeID);
                return VirtualPathUtility.ToAbsolute(pageType.FileName) + "?id=" + PageLink.ID;
            }
        }

        public bool CheckPublishedStatus(PagePublishedStatus status)
        {
            // Publish dates are not checked, so Published acts like PublishedIgnoreDates here; in
            // EPiServer, Published also requires the page to lie within its start and stop publish
            // dates.
            return status == PagePublishedStatus.Ignore || Status == VersionStatus.Published;
        }

        /// <summary>EPiServer 4: the page's address in the language.</summary>
        public string DetermineAutomaticURL(string language)
        {
            return UriSupport.AddLanguageSelection(LinkURL, string.IsNullOrEmpty(language) ? LanguageBranch : language);
        }

        public PageData CreateWritableClone()
        {
            var clone = (PageData)MemberwiseClone();
            clone.Property = new PropertyDataCollection();
            foreach (PropertyData pd in Property)
                clone.Property.Add(pd.CreateWritableClone());
            return clone;
        }

        public void MakeReadOnly()
        {
            // Only the property values become read-only here; PageLink, ParentLink and Status stay
            // settable, whereas EPiServer holds these as page properties too and a read-only page
            // rejects changes to them.
            foreach (PropertyData pd in Property)
                pd.MakeReadOnly();
        }
    }

    public class PageDataCollection : List<PageData>
    {
        public PageDataCollection() { }
        public PageDataCollection(IEnumerable<PageData> pages) : base(pages) { }
    }

    /// <summary>The properties of a page by name; a missing name gives null.</summary>
    [Serializable]
    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _items = new List<PropertyData>();

        public PropertyData this[string name]
        {
            get { return _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public PropertyData this[int index]
        {
            get { return _items[index]; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool Exists(string name)
        {
            return this[name] != null;
        }

        public void Add(PropertyData property)
        {
            _items.Add(property);
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The value of one property of a page; subclasses say how it is held and parsed.</summary>
    [Serializable]
    public abstract partial class PropertyData
    {
        private bool _isNull = true;

        public string Name { get; set; }
        public int PageDefinitionID { get; set; }
        public bool IsReadOnly { get; private set; }
        public virtual bool IsNull { get { return _isNull; } }

        public abstract object Value { get; set; }
        public abstract PropertyDataType Type { get; }
        public abstract Type PropertyValueType { get; }
        public abstract PropertyData ParseToObject(string value);
        public abstract void ParseToSelf(string value);

        protected virtual void SetDefaultValue()
        {
        }

        /// <summary>Null or "" clears the value; anything else is stored by the setter.</summary>
        protected void SetPropertyValue(object value, Action setter)
        {
            if (value == null || value as string == "")
            {
                Clear();
                return;
            }
            setter();
        }

        protected void ThrowIfReadOnly()
        {
            if (IsReadOnly)
                throw new NotSupportedException("Property " + Name + " is read-only; use CreateWritableClone");
        }

        protected void Modified()
        {
            _isNull = false;
            IsModified = true;
        }

        public virtual void Clear()
        {
            ThrowIfReadOnly();
            SetDefaultValue();
            _isNull = true;
            IsModified = true;
        }

        public virtual IPropertyControl CreatePropertyControl()
        {
            // Null in this stub's base class, so no control comes from the property; EPiServer's
            // PropertyData asks its property control factory for one.
            return null;
        }

        public virtual PropertyData CreateWritableClone()
        {
            var clone = (PropertyData)MemberwiseClone();
            clone.IsReadOnly = false;
            return clone;
        }

        public void MakeReadOnly()
        {
            IsReadOnly = true;
            IsModified = false;
        }

        public virtual string ToWebString()
        {
            return HttpUtility.HtmlEncode(ToString());
        }

        public override string ToString()
        {
            return Value == null ? "" : Value.ToString();
        }
    }

    [Serializable]
    public class PropertyString : PropertyData
    {
        private string _value;

        public override object Value
        {
            get { return IsNull ? null : _value; }
            set { ThrowIfReadOnly(); SetPropertyValue(value, () => { _value = value.ToString(); Modified(); }); }
        }

        public override PropertyDataType Type { get { return PropertyDataType.String; } }
        public override Type PropertyValueType { get { return typeof(string); } }

        public override PropertyData ParseToObject(string value)
        {
            var p = (PropertyData)Activator.CreateInstance(GetType());
            p.ParseToSelf(value);
            return p;
        }

        public override void ParseToSelf(string value)
        {
            Value = value;
        }
    }

    [Serializable]
    public class PropertyLongString : PropertyString
    {
        public override PropertyDataType Type { get { return PropertyDataType.LongString; } }

        /// <summary>EPiServer 4: before rendering, the configuration and the page's properties (PageLink among them).</summary>
        public virtual void InitializeData(ApplicationConfiguration config, PropertyDataCollection properties)
        {
        }

        /// <summary>EPiServer 4: the property fills the container, renderType "edit" or "default".</summary>
        public virtual void CreateChildControls(string renderType, Control container)
        {
            container.Controls.Add(new LiteralControl(ToWebString()));
        }

        /// <summary>EPiServer 4: runs the handler when the page validates; IsValid false shows the error.</summary>
        protected Control CreateCustomParseValidator(ServerValidateEventHandler handler)
        {
            var validator = new CustomValidator { ErrorMessage = "The value of " + Name + " is not valid.", EnableClientScript = false };
            validator.ServerValidate += handler;
            return validator;
        }
    }

    [Serializable]
    public class PropertyNumber : PropertyData
    {
        private int _value;

        public override object Value
        {
            get { return IsNull ? (object)null : _value; }
            set { ThrowIfReadOnly(); SetPropertyValue(value, () => { _value = Convert.ToInt32(value); Modified(); }); }
        }

        public override PropertyDataType Type { get { return PropertyDataType.Number; } }
        public override Type PropertyValueType { get { return typeof(int); } }

        public override PropertyData ParseToObject(string value)
        {
            var p = new PropertyNumber();
            p.ParseToSelf(value);
            return p;
        }

        public override void ParseToSelf(string value)
        {
            Value = string.IsNullOrEmpty(value) ? null : (object)int.Parse(value);
        }
    }

    public interface ILanguageSelector
    {
        string LanguageBranch { get; }
    }

    public class LanguageSelector : ILanguageSelector
    {
        public LanguageSelector(string languageBranch)
        {
            LanguageBranch = languageBranch;
        }

        public string LanguageBranch { get; private set; }
    }

    public class PageNotFoundException : Exception
    {
        public PageNotFoundException(PageReference link) : base("Page " + link + " was not found") { }
    }

    public class PageEventArgs : EventArgs
    {
        public PageEventArgs(PageReference pageLink, PageData page)
        {
            PageLink = pageLink;
            Page = page;
        }

        public PageReference PageLink { get; set; }
        public PageData Page { get; set; }
    }

    public delegate void PageEventHandler(object sender, PageEventArgs e);
}
