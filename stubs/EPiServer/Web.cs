// Stand-in for the EPiServer CMS host (not available here): page base classes, URL helpers, and the
// web controls that render a page's property in view or edit mode through its property control.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core;
using EPiServer.Web.PropertyControls;

namespace EPiServer
{
    /// <summary>A page of the site; CurrentPage is the page that ?id= (and ?epslanguage=) names.</summary>
    public class PageBase : System.Web.UI.Page
    {
        private PageData _currentPage;

        public virtual PageData CurrentPage
        {
            get
            {
                if (_currentPage == null)
                {
                    var link = new PageReference(Request.QueryString["id"] ?? Configuration.Settings.Instance.PageStartId.ToString());
                    string language = Request.QueryString["epslanguage"];
                    _currentPage = (language == null ? null : DataFactory.Instance.GetPage(link, new LanguageSelector(language)))
                        ?? DataFactory.Instance.GetPage(link);
                }
                return _currentPage;
            }
            set { _currentPage = value; }
        }

        /// <summary>The UI culture follows ?epslanguage= when the site has that language.</summary>
        protected override void InitializeCulture()
        {
            string language = Request.QueryString["epslanguage"];
            if (language != null && DataAbstraction.LanguageBranch.ListEnabled().Exists(l => l.LanguageID == language))
                UICulture = language;
        }

        public PageReference CurrentPageLink
        {
            get { return CurrentPage.PageLink; }
        }
    }

    public class TemplatePage : PageBase
    {
    }

    public static class UriSupport
    {
        public static string AddLanguageSelection(string url, string language)
        {
            return url + (url.Contains("?") ? "&" : "?") + "epslanguage=" + HttpUtility.UrlEncode(language);
        }
    }
}

namespace EPiServer.Core
{
    public enum RenderType { Default, Edit }

    /// <summary>What the Property web control needs of the control that a property creates.</summary>
    public interface IPropertyControl
    {
        PropertyData PropertyData { get; set; }
        RenderType RenderType { get; set; }
        bool Enabled { get; set; }
        void ApplyChanges();
    }
}

namespace EPiServer.Web.PropertyControls
{
    /// <summary>
    /// Shows a property (view mode) or its input (edit mode); the default shows the value as text
    /// and edits it in a text box.
    /// </summary>
    public partial class PropertyDataControl : WebControl, IPropertyControl, INamingContainer
    {
        private TextBox _textBox;

        public PropertyDataControl() : base(HtmlTextWriterTag.Span)
        {
        }

        public PropertyData PropertyData { get; set; }
        public RenderType RenderType { get; set; }
        public bool IsEnabled { get { return Enabled && !PropertyData.IsReadOnly; } }
        public string Name { get { return PropertyData.Name; } }

        public PageData CurrentPage
        {
            get { return ((PageBase)Page).CurrentPage; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            if (RenderType == RenderType.Edit)
                CreateEditControls();
            else
                CreateDefaultControls();
        }

        public virtual void CreateDefaultControls()
        {
            Controls.Add(new LiteralControl(PropertyData.ToWebString()));
        }

        public virtual void CreateEditControls()
        {
            _textBox = new TextBox { ID = Name, Text = PropertyData.ToString(), Enabled = IsEnabled };
            Controls.Add(_textBox);
        }

        public virtual void ApplyEditChanges()
        {
            SetValue(PropertyData.ParseToObject(_textBox.Text).Value);
        }

        public void ApplyChanges()
        {
            if (RenderType == RenderType.Edit)
                ApplyEditChanges();
        }

        public virtual void SetValue(object value)
        {
            PropertyData.Value = value;
        }
    }
}

namespace EPiServer.Web.WebControls
{
    /// <summary>
    /// &lt;EPiServer:Property PropertyName="..." EditMode="true" runat="server" /&gt;: renders the
    /// named property of the current page through the control that the property creates.
    /// </summary>
    public class Property : Control, INamingContainer
    {
        public string PropertyName { get; set; }
        public bool EditMode { get; set; }
        public IPropertyControl PropertyControl { get; private set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            var page = ((PageBase)Page).CurrentPage;
            var property = page.Property[PropertyName];
            if (property == null)
                return;
            PropertyControl = property.CreatePropertyControl();
            var hook = property.GetType().GetMethod("CreateChildControls", new[] { typeof(string), typeof(Control) });
            if (PropertyControl == null && hook != null && hook.DeclaringType != typeof(PropertyLongString))
            {
                // EPiServer 4: the property fills this control itself (an edit value goes back when the page validates).
                var properties = new PropertyDataCollection();
                properties.Add(new PropertyPageReference { Name = "PageLink", PageLink = page.PageLink });
                foreach (PropertyData p in page.Property)
                    properties.Add(p);
                ((PropertyLongString)property).InitializeData(Global.EPConfig, properties);
                ((PropertyLongString)property).CreateChildControls(EditMode ? "edit" : "default", this);
                return;
            }
            PropertyControl = PropertyControl ?? new PropertyDataControl();
            PropertyControl.PropertyData = property;
            PropertyControl.RenderType = EditMode ? RenderType.Edit : RenderType.Default;
            var control = (Control)PropertyControl;
            control.ID = "ctl";
            Controls.Add(control);
        }
    }
}
