<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="BeldaviaLinkEditor" %>
<script runat="server">
    // Stand-in host (examples/host): the link editor, one tab per IBeldaviaLinkEditorPlugin of the
    // bin assemblies; a tab's control writes the chosen address into the input its ValueInputID names.
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        var plugins = System.Web.Compilation.BuildManager.GetReferencedAssemblies().Cast<Assembly>()
            .SelectMany(a => a.GetTypes())
            .Where(t => typeof(IBeldaviaLinkEditorPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
            .Select(t => (IBeldaviaLinkEditorPlugin)Activator.CreateInstance(t));
        foreach (var plugin in plugins)
        {
            Tabs.Controls.Add(new LiteralControl("<fieldset class=\"tab\"><legend>" + HttpUtility.HtmlEncode(plugin.TabName) + "</legend>" + plugin.CustomScripts));
            Tabs.Controls.Add(plugin.CustomTabControl);
            Tabs.Controls.Add(new LiteralControl("<p>Address: <input type=\"text\" name=\"" + plugin.ValueInputID + "\" id=\"" + plugin.ValueInputID + "\" size=\"60\" readonly=\"readonly\" /></p></fieldset>"
                + "<script type=\"text/javascript\">" + plugin.InitializingScriptCalls + "</" + "script>"));
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Link editor</title></head>
<body>
    <h1>Link editor</h1>
    <form runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <asp:PlaceHolder ID="Tabs" runat="server" />
    </form>
</body>
</html>
