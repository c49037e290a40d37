<%@ Page Language="C#" %>
<%@ Import Namespace="EPiServer.Core" %>
<%@ Import Namespace="ProcessMap.EpiserverX.Common.Property" %>
<script runat="server">
    // The admin menu entry of AdminClientPlugin: starts the editor client on no map, from the start page.
    protected string LaunchUrl
    {
        get { return PropertyProcessMapControlUtil.CreateProcessMapEditorUrl(PageReference.StartPage.ID, PageReference.RootPage.ID, null, "", 0, 0, null); }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>ProcessMap</title></head>
<body>
    <h1>ProcessMap</h1>
    <p><a id="launch" href="<%= HttpUtility.HtmlAttributeEncode(LaunchUrl) %>">Open the ProcessMap client</a></p>
    <script type="text/javascript">window.open(document.getElementById('launch').href, 'ProcessMap', 'width=10,height=10');</script>
</body>
</html>
