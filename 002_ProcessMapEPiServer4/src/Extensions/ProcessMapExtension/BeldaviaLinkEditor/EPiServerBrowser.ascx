<%@ Control Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServer4.Extensions.ProcessMapExtension.BeldaviaLinkEditor.EPiServerBrowser" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<script runat="server">
    // The pages below the parent; LinkEditorActionFrame gives the chosen one's address.
    string PageOptions(PageReference parent)
    {
        var options = new System.Text.StringBuilder();
        foreach (PageData page in Global.EPDataFactory.GetChildren(parent))
            options.AppendFormat("<option value=\"{0}\">{1} [{0}]</option>", page.PageLink.ID, HttpUtility.HtmlEncode(page.PageName)).Append(PageOptions(page.PageLink));
        return options.ToString();
    }
</script>
<p><input type="radio" name="target" id="targetRadioEPiServer" checked="checked" /> Page: <select onchange="EPiServerBrowser_Pick(this)"><option></option><%= PageOptions(Global.EPConfig.StartPage) %></select>
    <input type="text" id="episerverPageNameTarget" readonly="readonly" size="40" /></p>
<p><input type="radio" name="target" id="targetRadioEPiServerBeldaviaLinkEditorPlugin2" /> File or other address: <input type="text" id="uploadTargetInput" size="50" onchange="EPiServerBrowser_ValueInput(this.value)" /></p>
<iframe id="episerverActionFrame" style="display:none"></iframe>
<script type="text/javascript">
    function EPiServerBrowser_Pick(picker) {
        document.getElementById('targetRadioEPiServer').checked = true;
        document.getElementById('episerverPageNameTarget').value = picker.options[picker.selectedIndex].text;
        document.getElementById('episerverActionFrame').src = '<%= ResolveUrl("LinkEditorActionFrame.aspx") %>?callbackfunction=EPiServerBrowser_ValueInput&pageid=' + picker.value;
    }
</script>
