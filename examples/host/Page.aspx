<%@ Page Language="C#" Inherits="EPiServer.PageBase" %>
<%-- Stand-in host (examples/host): the template of the process map pages of plug-ins that bring none
     (EPiServer 4, CMS 5); the property shows through the host's Property control. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Process map</title></head>
<body>
    <h1><%= HttpUtility.HtmlEncode(CurrentPage.PageName) %></h1>
    <EPiServer:Property ID="ProcessMapProperty" PropertyName="ProcessMap" runat="server" />
</body>
</html>
