/*
 * Searches content through the shared DataService using query-string values and writes the
 * resulting chain of links into the table body.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using ProcessMap.EPiServer7.Common.Core;
using ProcessMapEditor.Data;

namespace ProcessMap.EPiServer7
{
    public class SearchTest : Page
    {
        protected HtmlForm form1;
        protected HtmlGenericControl main;
        protected HtmlGenericControl tbody;

        protected void Page_Load(object sender, EventArgs e)
        {
            string search = Request["search"];
            ContentLinkType type = ContentLinkType.ProcessMap;
            // Any type value other than "page", compared case-insensitively, searches process
            // maps.
            if (string.Equals(Request["type"], "page", StringComparison.CurrentCultureIgnoreCase))
            {
                type = ContentLinkType.Page;
            }

            var link = DataService.Instance.SearchForContent(search, type, new ContentLink() { Id = Request["ownerContentId"] }, "");
            string rowsHtml = "";
            // Starting at the returned link, each Parent is followed until it is null, and every
            // step adds one encoded Id and Title row.
            while (link != null)
            {
                rowsHtml += String.Format("<tr><td>{0}</td><td>{1}</td></tr>", HttpUtility.HtmlEncode(link.Id), HttpUtility.HtmlEncode(link.Title));
                link = link.Parent;
            }
            this.tbody.InnerHtml = rowsHtml;
        }
    }
}
