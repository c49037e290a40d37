<%@ Page Language="C#" Inherits="EPiServer.PageBase" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<%@ Import Namespace="EPiServer.DataAbstraction" %>
<%@ Import Namespace="EPiServer.PlugIn" %>
<script runat="server">
    // Stand-in host (examples/host): the start page lists the pages below the start page with their
    // language branches and versions, and the GuiPlugIns of the bin assemblies.
    string Pages(PageReference parent)
    {
        var html = new System.Text.StringBuilder();
        foreach (PageData page in DataFactory.Instance.GetChildren(parent))
        {
            html.Append("<li>");
            foreach (PageData branch in DataFactory.Instance.GetLanguageBranches(page.PageLink))
            {
                string versions = string.Join(", ", PageVersion.List(page.PageLink, branch.LanguageBranch).Select(v => v.ID + " " + v.Status));
                html.AppendFormat("<a href=\"{0}\">{1}</a> [{2}, {3}] <a href=\"{4}\">edit</a> <small>{5}</small><br/>",
                    HttpUtility.HtmlAttributeEncode(UriSupport.AddLanguageSelection(branch.LinkURL, branch.LanguageBranch)), HttpUtility.HtmlEncode(branch.PageName),
                    page.PageLink.ID, branch.LanguageBranch, HttpUtility.HtmlAttributeEncode(ResolveUrl("~/ui/edit/EditPage.aspx?id=" + page.PageLink.ID + "&epslanguage=" + branch.LanguageBranch)), versions);
            }
            html.Append("<ul>").Append(Pages(page.PageLink)).Append("</ul></li>");
        }
        return html.ToString();
    }

    // The host's link editor, opened on the first page as the editor client opens it on an area's link.
    string LinkEditorUrl
    {
        get
        {
            var first = DataFactory.Instance.GetChildren(CurrentPageLink).FirstOrDefault() ?? CurrentPage;
            return ResolveUrl("~/ui/edit/LinkEditor.aspx?url=" + HttpUtility.UrlEncode(first.LinkURL) + "&epiPageId=" + first.PageLink.ID
                + "&epiParentPageId=" + first.ParentLink.ID);
        }
    }

    string PlugIns()
    {
        var html = new System.Text.StringBuilder();
        foreach (Assembly assembly in System.Web.Compilation.BuildManager.GetReferencedAssemblies())
            foreach (Type type in assembly.GetTypes())
                foreach (GuiPlugInAttribute plugIn in type.GetCustomAttributes(typeof(GuiPlugInAttribute), false))
                    html.AppendFormat("<li><a href=\"{0}\">{1}</a> ({2}): {3}</li>", ResolveUrl(plugIn.Url), HttpUtility.HtmlEncode(plugIn.DisplayName), plugIn.Area, HttpUtility.HtmlEncode(plugIn.Description));
        return html.ToString();
    }
</script>
<!DOCTYPE html>
<html>
<head><title><%= HttpUtility.HtmlEncode(CurrentPage.PageName) %></title></head>
<body>
    <h1><%= HttpUtility.HtmlEncode(CurrentPage.PageName) %></h1>
    <p><% if (User.Identity.IsAuthenticated) { %>Signed in as <%= HttpUtility.HtmlEncode(User.Identity.Name) %>. <a href="<%= ResolveUrl("~/ui/Login.aspx?signout=1") %>">Sign out</a><% } else { %><a href="<%= ResolveUrl("~/ui/Login.aspx") %>">Sign in</a><% } %></p>
    <h2>Pages</h2>
    <ul><%= Pages(CurrentPageLink) %></ul>
    <h2>Plug-ins</h2>
    <ul><%= PlugIns() %><li><a href="<%= HttpUtility.HtmlAttributeEncode(LinkEditorUrl) %>">Link editor</a></li></ul>
</body>
</html>
