<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServer7.Test" %>
<%-- The content links below a parent (?parentId=), files unless ?type=page; ?ownerContentId= adds that page's folder. --%>
<!DOCTYPE html>
<html>
<head><title>Content links</title></head>
<body>
    <form id="form1" runat="server">
        <div id="main" runat="server">
            <table>
                <thead><tr><th>Id</th><th>Title</th><th>Url</th><th>Has children</th><th>Type</th></tr></thead>
                <tbody id="tbody" runat="server"></tbody>
            </table>
        </div>
    </form>
</body>
</html>
