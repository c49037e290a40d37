<%@ Page Language="C#" %>
<%@ Import Namespace="ProcessMap.EpiserverX.Common.Property" %>
<%@ Import Namespace="ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension" %>
<script runat="server">
    // AdminClientPlugin's page: the file path and licence checks, and the client's launch on the start page.
    protected string LaunchUrl
    {
        get { return PropertyProcessMapControlUtil.CreateProcessMapEditorUrl(EPiServer.Core.PageReference.StartPage.ID, EPiServer.Core.PageReference.RootPage.ID, null, "", 0, 0, null); }
    }

    protected string Licence
    {
        get { try { PluginStartup.ValidateLicense(); return "OK"; } catch (Exception e) { return e.Message; } }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>ProcessMap</title></head>
<body>
    <p>File paths: <%= HttpUtility.HtmlEncode(EPiUtil.CheckFilePaths() == "" ? "OK" : EPiUtil.CheckFilePaths()) %></p>
    <p>Licence: <%= HttpUtility.HtmlEncode(Licence) %></p>
    <p><a id="launch" href="<%= HttpUtility.HtmlAttributeEncode(LaunchUrl) %>">Open the ProcessMap client</a></p>
</body>
</html>
