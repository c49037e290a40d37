<%@ Page Language="C#" Inherits="EPiServer.PageBase" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<%@ Import Namespace="EPiServer.DataAbstraction" %>
<%@ Import Namespace="EPiServer.DataAccess" %>
<%@ Import Namespace="EPiServer.Web.WebControls" %>
<script runat="server">
    // Stand-in host (examples/host): edit mode of a page. Every property of the latest version of
    // the language branch is shown through its edit control; Save, Publish, Copy and Delete go
    // through the DataFactory, which raises the page events. Save and publish validate first
    // (EPiServer 4 properties take their edit value back in a validator).
    private PageData _page;

    public override PageData CurrentPage
    {
        get
        {
            if (_page == null)
            {
                var link = new PageReference(Request.QueryString["id"]);
                string language = Request.QueryString["epslanguage"];
                var branch = (language == null ? null : DataFactory.Instance.GetPage(link, new LanguageSelector(language))) ?? DataFactory.Instance.GetPage(link);
                var versions = PageVersion.List(link, branch.LanguageBranch);
                _page = DataFactory.Instance.GetPage(versions[versions.Count - 1].ID).CreateWritableClone();
            }
            return _page;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        foreach (PropertyData property in CurrentPage.Property)
        {
            Properties.Controls.Add(new LiteralControl("<tr><th>" + HttpUtility.HtmlEncode(property.Name) + "</th><td>"));
            Properties.Controls.Add(new Property { ID = "Property" + property.Name, PropertyName = property.Name, EditMode = true });
            Properties.Controls.Add(new LiteralControl("</td><td class=\"stored\">" + HttpUtility.HtmlEncode(property.ToString()) + "</td></tr>"));
        }
    }

    private void Store(SaveAction action)
    {
        if (!IsValid)
            return;
        foreach (Control control in Properties.Controls)
            if (control is Property && ((Property)control).PropertyControl != null)
                ((Property)control).PropertyControl.ApplyChanges();
        var link = DataFactory.Instance.Save(CurrentPage, action);
        Response.Redirect(EditUrl(link.ID, CurrentPage.LanguageBranch) + "&message=" + HttpUtility.UrlEncode("Saved as version " + link));
    }

    protected void Save(object sender, EventArgs e) { Store(SaveAction.Save); }

    protected void Publish(object sender, EventArgs e) { Store(SaveAction.Publish); }

    protected void Copy(object sender, EventArgs e)
    {
        var copy = DataFactory.Instance.Copy(new PageReference(CurrentPageLink.ID), CurrentPage.ParentLink);
        Response.Redirect(EditUrl(copy.ID, CurrentPage.LanguageBranch) + "&message=" + HttpUtility.UrlEncode("Copy of page " + CurrentPageLink.ID));
    }

    protected void Delete(object sender, EventArgs e)
    {
        DataFactory.Instance.Delete(new PageReference(CurrentPageLink.ID), true);
        Response.Redirect("~/");
    }

    private string EditUrl(int id, string language)
    {
        return "~/ui/edit/EditPage.aspx?id=" + id + "&epslanguage=" + HttpUtility.UrlEncode(language);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Edit</title>
    <script type="text/javascript">var EPi = { PageLeaveCheck: {} };</script>
</head>
<body>
    <p><a href="<%= ResolveUrl("~/") %>">Start page</a> | <a href="<%= HttpUtility.HtmlAttributeEncode(UriSupport.AddLanguageSelection(CurrentPage.LinkURL, CurrentPage.LanguageBranch)) %>">View</a></p>
    <h1>Edit <%= HttpUtility.HtmlEncode(CurrentPage.PageName) %> [<%= CurrentPageLink %>, <%= CurrentPage.LanguageBranch %>, <%= CurrentPage.Status %>]</h1>
    <p class="message"><%= HttpUtility.HtmlEncode(Request.QueryString["message"]) %></p>
    <form runat="server">
        <table>
            <tr><th>Property</th><th>Edit</th><th>Stored value</th></tr>
            <asp:PlaceHolder ID="Properties" runat="server" />
        </table>
        <p>
            <asp:Button ID="SaveButton" Text="Save" OnClick="Save" runat="server" />
            <asp:Button ID="PublishButton" Text="Save and publish" OnClick="Publish" runat="server" />
            <asp:Button ID="CopyButton" Text="Copy" OnClick="Copy" CausesValidation="false" runat="server" />
            <asp:Button ID="DeleteButton" Text="Delete" OnClick="Delete" CausesValidation="false" OnClientClick="return confirm('Delete this page and the pages below it?');" runat="server" />
        </p>
    </form>
</body>
</html>
