<%@ Page Language="C#" %>
<%@ Import Namespace="ProcessMap.EpiserverX.Common.Property" %>
<%@ Import Namespace="ProcessMap.EPiServer6.Extensions.ProcessMapExtension" %>
<script runat="server">
    // The admin menu entry of AdminClientPlugin: starts the editor client on no map, from the start page.
    protected string LaunchUrl
    {
        get { return PropertyProcessMapControlUtil.CreateProcessMapEditorUrl(EPiServer.Core.PageReference.StartPage.ID, EPiServer.Core.PageReference.RootPage.ID, null, "", 0, 0, null); }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>ProcessMap</title></head>
<body>
    <h1>ProcessMap</h1>
    <p>File paths: <%= HttpUtility.HtmlEncode(EPiUtil.CheckFilePaths() == "" ? "OK" : EPiUtil.CheckFilePaths()) %></p>
    <p><a id="launch" href="<%= HttpUtility.HtmlAttributeEncode(LaunchUrl) %>">Open the ProcessMap client</a></p>
    <script type="text/javascript">window.open(document.getElementById('launch').href, 'ProcessMap', 'width=10,height=10');</script>
</body>
</html>
