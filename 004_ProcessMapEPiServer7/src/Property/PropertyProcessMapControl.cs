/*
 * Renders a ProcessMap property on a page. The stored file name is HTML-encoded and turned into
 * markup by ProcessMapDataType, and the shared header links are added to the page head at most
 * once.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using ProcessMap.EPiServer7.Common;
using EPiServer.Shell.ObjectEditing;


namespace ProcessMap.EPiServer7.Property
{

    [ClientEditor(ClientEditingClass = "processmap.editors.PropertyProcessMapEditor")]
    public class PropertyProcessMapControl : EPiServer.Web.PropertyControls.PropertyDataControl
    {
        public override void CreateDefaultControls()
        {
            var processMapDataType = (ProcessMapDataType) PropertyData.Value;
            string htmlFilename = (processMapDataType == null) ? "" : processMapDataType.Filename;
            htmlFilename = HttpUtility.HtmlEncode(htmlFilename);

            string html = ProcessMapDataType.GetHtml( htmlFilename, CurrentPage.Status, this.ClientID);

            // The fixed ID marks the header literal, so several process map properties on one page
            // add the links only once.
            if(Page.Header.Controls.Cast<Control>().All(control => control.ID != "ProcessMapHeaderTagsId"))
            {
                Page.Header.Controls.Add(new LiteralControl(ProcessMapDataType.GetHeaderLinks()){ID = "ProcessMapHeaderTagsId"});
            }
            this.Controls.Add(new LiteralControl(html));
        }

        public override void CreateOnPageEditControls()
        {
            if (String.IsNullOrEmpty(this.CustomTagName))
            {
                // Falls back to a div wrapper when no tag name was set.
                this.CustomTagName = "div";
            }
            base.CreateOnPageEditControls();
        }
    }
}
