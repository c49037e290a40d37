<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServer4.Extensions.ProcessMapExtension.BeldaviaLinkEditor.LinkEditorActionFrame" %>
<!DOCTYPE html>
<html>
<head><title>Link editor action</title></head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
