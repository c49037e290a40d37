<%@ Page Language="C#" Inherits="EPiServer.TemplatePage" %>
<%-- The example's page template (also as PageProcessMapR2.aspx): the names that the shared map files link to. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Process map</title></head>
<body>
    <h1><%= HttpUtility.HtmlEncode(CurrentPage.PageName) %></h1>
    <EPiServer:Property ID="ProcessMapProperty" PropertyName="ProcessMap" runat="server" />
</body>
</html>
