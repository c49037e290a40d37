<%@ Page Language="C#" Inherits="EPiServer.PageBase" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<%@ Import Namespace="EPiServer.DataAbstraction" %>
<%@ Import Namespace="EPiServer.DataAccess" %>
<%@ Import Namespace="EPiServer.Framework.DataAnnotations" %>
<%@ Import Namespace="EPiServer.Shell.ObjectEditing" %>
<%@ Import Namespace="EPiServer.Shell.ObjectEditing.EditorDescriptors" %>
<script runat="server">
    // Stand-in host (examples/EPiServer7): EPiServer 7's edit shell on the latest version of a page.
    // A property class with an [EditorHint] gets the editor descriptor registered for that hint; its
    // metadata (beside the page's properties the shell puts the icontent_* values) configures the
    // client-side editor: a script that gets the client's launch URL from the REST store, opens it
    // and sets the value to the map file it names. Save, Publish, Copy and Delete go through the
    // DataFactory, which raises the page events.
    private PageData _page;

    public override PageData CurrentPage
    {
        get
        {
            if (_page == null)
            {
                var link = new PageReference(Request.QueryString["id"]);
                var branch = DataFactory.Instance.GetPage(link, new LanguageSelector(Request.QueryString["epslanguage"])) ?? DataFactory.Instance.GetPage(link);
                _page = DataFactory.Instance.GetPage(PageVersion.List(link, branch.LanguageBranch).Last().ID).CreateWritableClone();
            }
            return _page;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        var shell = new PropertyDataCollection();
        shell.Add(new PropertyContentReference { Name = "icontent_contentlink", Value = CurrentPage.ContentLink });
        shell.Add(new PropertyContentReference { Name = "icontent_parentlink", Value = new ContentReference(CurrentPage.ParentLink.ID) });
        foreach (PropertyData property in CurrentPage.Property)
        {
            shell.Add(property);
            property.Parent = shell;
        }
        foreach (PropertyData property in CurrentPage.Property)
        {
            var box = new TextBox { ID = "Property_" + property.Name, Text = property.ToString(), EnableViewState = false };
            Properties.Controls.Add(new LiteralControl("<tr><th>" + property.Name + "</th><td>"));
            Properties.Controls.Add(box);
            var hint = (EditorHintAttribute)property.GetType().GetCustomAttributes(typeof(EditorHintAttribute), true).FirstOrDefault();
            var descriptor = hint == null ? null : property.GetType().Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttributes(typeof(EditorDescriptorRegistrationAttribute), false)
                .Cast<EditorDescriptorRegistrationAttribute>().Any(r => r.UIHint == hint.UIHint));
            if (descriptor != null)
            {
                var metadata = new ExtendedMetadata { Model = property };
                ((EditorDescriptor)Activator.CreateInstance(descriptor)).ModifyMetadata(metadata, property.GetType().GetCustomAttributes(true).Cast<Attribute>());
                var c = metadata.EditorConfiguration.ToDictionary(x => x.Key, x => Convert.ToString(x.Value));
                box.Attributes["data-editor"] = metadata.ClientEditingClass;
                box.Attributes["data-configuration"] = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(c);
                Properties.Controls.Add(new LiteralControl(string.Format("<input type=\"button\" value=\"{0}\" onclick=\"mapEdit(this.form.{2})\" /> <input type=\"button\" value=\"{1}\" onclick=\"if (confirm(this.title)) this.form.{2}.value = ' '\" title=\"{3}\" />",
                    c["editButtonString"], c["deleteButtonString"], box.ClientID, HttpUtility.HtmlAttributeEncode(c["deleteConfirmMessage"]))));
            }
            Properties.Controls.Add(new LiteralControl("</td><td class=\"stored\">" + HttpUtility.HtmlEncode(property.ToString()) + "</td></tr>"));
        }
    }

    private void Store(SaveAction action)
    {
        foreach (PropertyData property in CurrentPage.Property)
        {
            string value = Request.Form["Property_" + property.Name];
            if (value != null && value != property.ToString())
                property.ParseToSelf(value);
        }
        Done(DataFactory.Instance.Save(CurrentPage, action).ID, "Saved");
    }

    protected void Save(object sender, EventArgs e) { Store(SaveAction.Save); }

    protected void Publish(object sender, EventArgs e) { Store(SaveAction.Publish); }

    protected void Copy(object sender, EventArgs e) { Done(DataFactory.Instance.Copy(new PageReference(CurrentPageLink.ID), CurrentPage.ParentLink).ID, "Copied"); }

    protected void Delete(object sender, EventArgs e)
    {
        DataFactory.Instance.Delete(new PageReference(CurrentPageLink.ID), true);
        Response.Redirect("~/");
    }

    private void Done(int id, string message)
    {
        Response.Redirect("~/ui/edit/EditPage.aspx?id=" + id + "&epslanguage=" + CurrentPage.LanguageBranch + "&message=" + message);
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>Edit</title>
    <script type="text/javascript">
        function mapEdit(box) {
            var c = JSON.parse(box.getAttribute('data-configuration'));
            var query = { oldIdentifier: box.value.split('|')[0].trim(), pageId: c.epiPageId, parentPageId: c.epiParentPageId, folderId: c.epiFolderId || -1, vertLine: c.verticalLine, horizLine: c.horizontalLine };
            fetch('<%= ResolveUrl("~/ui/stores/processmapdataservicestore/") %>?' + new URLSearchParams(query)).then(function (r) { return r.json(); }).then(function (url) {
                box.value = new URL(url).searchParams.get('itemName');
                window.open(url, 'ProcessMap', 'width=10,height=10');
            });
        }
    </script>
</head>
<body>
    <p><a href="<%= ResolveUrl("~/") %>">Start page</a> | <a href="<%= ResolveUrl(PageType.Load(CurrentPage.PageTypeID).FileName) + "?id=" + CurrentPageLink + "&amp;epslanguage=" + CurrentPage.LanguageBranch %>">View this version</a></p>
    <h1>Edit <%= HttpUtility.HtmlEncode(CurrentPage.PageName) %> [<%= CurrentPageLink %>, <%= CurrentPage.LanguageBranch %>, <%= CurrentPage.Status %>] <%= HttpUtility.HtmlEncode(Request.QueryString["message"]) %></h1>
    <form runat="server">
        <table>
            <tr><th>Property</th><th>Edit</th><th>Stored value</th></tr>
            <asp:PlaceHolder ID="Properties" runat="server" />
        </table>
        <asp:Button ID="SaveButton" Text="Save" OnClick="Save" runat="server" />
        <asp:Button ID="PublishButton" Text="Save and publish" OnClick="Publish" runat="server" />
        <asp:Button ID="CopyButton" Text="Copy" OnClick="Copy" runat="server" />
        <asp:Button ID="DeleteButton" Text="Delete" OnClick="Delete" OnClientClick="return confirm('Delete this page and the pages below it?');" runat="server" />
    </form>
</body>
</html>
