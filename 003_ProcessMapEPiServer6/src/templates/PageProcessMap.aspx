<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServer6.templates.PageProcessMap" %>
<%@ Register TagPrefix="EPiServer" Namespace="EPiServer.Web.WebControls" Assembly="EPiServer" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Process map</title>
</head>
<body>
    <h1><%= Heading %></h1>
    <EPiServer:Property ID="ProcessMapProperty" PropertyName="ProcessMap" runat="server" />
</body>
</html>
