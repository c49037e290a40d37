<%@ Control Language="C#" AutoEventWireup="true" Inherits="ProcessMap.EPiServer6.Extensions.ProcessMapExtension.BeldaviaLinkEditor.EPiServerBrowser" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<script runat="server">
    // One option per language branch of each page below the parent: value "id:language".
    string PageOptions(PageReference parent, string indent)
    {
        var options = new System.Text.StringBuilder();
        foreach (PageData page in DataFactory.Instance.GetChildren(parent))
        {
            foreach (PageData branch in DataFactory.Instance.GetLanguageBranches(page.PageLink))
                options.AppendFormat("<option value=\"{0}:{1}\">{2}{3} ({1}) [{0}]</option>", page.PageLink.ID, HttpUtility.HtmlAttributeEncode(branch.LanguageBranch), indent, HttpUtility.HtmlEncode(branch.PageName));
            options.Append(PageOptions(page.PageLink, indent + "- "));
        }
        return options.ToString();
    }
</script>
<div class="episerverBrowser">
    <p><input type="radio" name="episerverTargetType" id="targetRadioEPiServer" checked="checked" onclick="toggleTargetFields(this)" />
        <label for="targetRadioEPiServer">Page on this site</label></p>
    <div id="episerverTargetFields">
        <select id="episerverPagePicker"><%= PageOptions(PageReference.StartPage, "") %></select>
        <input type="button" value="Choose" onclick="EPiServerBrowser_Pick()" />
        <input type="text" id="episerverPageNameTarget" readonly="readonly" size="40" />
    </div>
    <p><input type="radio" name="episerverTargetType" id="targetRadioEPiServerBeldaviaLinkEditorPlugin2" onclick="toggleTargetFields(this)" />
        <label for="targetRadioEPiServerBeldaviaLinkEditorPlugin2">File or other address</label></p>
    <div id="uploadTargetFields" style="display:none">
        <input type="text" id="uploadTargetInput" size="50" onchange="EPiServerBrowser_ValueInput(this.value)" />
    </div>
    <iframe id="episerverActionFrame" style="display:none"></iframe>
</div>
<script type="text/javascript">
    function toggleTargetFields(radio) {
        var page = radio.id == 'targetRadioEPiServer';
        document.getElementById('episerverTargetFields').style.display = page ? '' : 'none';
        document.getElementById('uploadTargetFields').style.display = page ? 'none' : '';
    }
    // LinkEditorActionFrame looks the page up and calls back with its address.
    function EPiServerBrowser_Pick() {
        var option = document.getElementById('episerverPagePicker').selectedOptions[0];
        if (!option) return;
        var parts = option.value.split(':');
        document.getElementById('episerverPageNameTarget').value = option.text.replace(/^(- )+/, '').replace(/ \(.*\)/, '');
        document.getElementById('episerverActionFrame').src = '<%= ResolveUrl("~/Extensions/ProcessMapExtension/BeldaviaLinkEditor/LinkEditorActionFrame.aspx") %>'
            + '?pageid=' + parts[0] + '&pagelang=' + encodeURIComponent(parts[1]) + '&callbackfunction=EPiServerBrowser_ValueInput';
    }
</script>
