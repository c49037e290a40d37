<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServer6.templates.PageProcessMapR2" %>
<%@ Register TagPrefix="EPiServer" Namespace="EPiServer.Web.WebControls" Assembly="EPiServer" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Process map</title>
</head>
<body>
    <div id="MainArea">
        <h1><%= Heading %></h1>
        <div class="processMapArea">
            <EPiServer:Property ID="ProcessMapProperty" PropertyName="ProcessMap" runat="server" />
        </div>
    </div>
</body>
</html>
