<%@ Control Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension.BeldaviaLinkEditor.EPiServerBrowser" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<script runat="server">
    // The language branches of the pages below the parent, valued with their addresses.
    string PageOptions(PageReference parent)
    {
        var options = new System.Text.StringBuilder();
        foreach (PageData page in DataFactory.Instance.GetChildren(parent))
        {
            foreach (PageData branch in DataFactory.Instance.GetLanguageBranches(page.PageLink))
                options.AppendFormat("<option value=\"{0}\">{1} [{2}]</option>", HttpUtility.HtmlAttributeEncode(UriSupport.AddLanguageSelection(branch.LinkURL, branch.LanguageBranch)), HttpUtility.HtmlEncode(branch.PageName), page.PageLink.ID);
            options.Append(PageOptions(page.PageLink));
        }
        return options.ToString();
    }
</script>
<p><input type="radio" name="target" id="targetRadioEPiServer" checked="checked" onclick="toggleTargetFields(this)" /> Page
    <span id="episerverTargetFields"><select onchange="EPiServerBrowser_Pick(this)"><option></option><%= PageOptions(PageReference.StartPage) %></select>
    <input type="text" id="episerverPageNameTarget" readonly="readonly" size="40" /></span></p>
<p><input type="radio" name="target" id="targetRadioEPiServerBeldaviaLinkEditorPlugin2" onclick="toggleTargetFields(this)" /> File or other address
    <input type="text" id="uploadTargetInput" size="50" style="display:none" onchange="EPiServerBrowser_ValueInput(this.value)" /></p>
<script type="text/javascript">
    function toggleTargetFields(radio) {
        var page = radio.id == 'targetRadioEPiServer';
        document.getElementById('episerverTargetFields').style.display = page ? '' : 'none';
        document.getElementById('uploadTargetInput').style.display = page ? 'none' : '';
    }
    function EPiServerBrowser_Pick(picker) {
        document.getElementById('episerverPageNameTarget').value = picker.options[picker.selectedIndex].text;
        EPiServerBrowser_ValueInput(picker.value);
    }
</script>
