<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServer7.SearchTest" %>
<%-- What a search finds (?search=, a map or file unless ?type=page), with its parents. --%>
<!DOCTYPE html>
<html>
<head><title>Search content</title></head>
<body>
    <form method="get" action="SearchTest.aspx">
        <input name="search" /> <select name="type"><option value="">Map or file</option><option value="page">Page</option></select>
        <input name="ownerContentId" type="hidden" value="<%= HttpUtility.HtmlAttributeEncode(Request["ownerContentId"]) %>" /> <input type="submit" value="Search" />
    </form>
    <form id="form1" runat="server">
        <div id="main" runat="server">
            <table>
                <thead><tr><th>Id</th><th>Title</th></tr></thead>
                <tbody id="tbody" runat="server"></tbody>
            </table>
        </div>
    </form>
</body>
</html>
