/*
 * Lists a node's children as HTML table rows, reading parentId, ownerContentId and type from the
 * request, for browsing the data service by hand.
 */
using System;
using System.Linq;
using System.Web;
using EPiServer.Core;
using ProcessMap.EPiServer7.Common.Core;
using ProcessMapEditor.Data;

namespace ProcessMap.EPiServer7
{
    public partial class Test : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var parentId = Request["parentId"];
            var ownerContentId = Request["ownerContentId"];
            ContentLink parent = null;
            ContentLink ownerContentLink = null;
            // An empty parentId leaves parent null, so the top level is listed.
            if (!string.IsNullOrEmpty(parentId))
                parent = new ContentLink {Id = parentId};
            if (!string.IsNullOrEmpty(ownerContentId))
                ownerContentLink = new ContentLink {Id = ownerContentId};

            // Any value other than "page" (case-insensitive) lists files.
            ContentLinkType type = ContentLinkType.File;
            if (string.Equals(Request["type"], "page", StringComparison.CurrentCultureIgnoreCase))
                type = ContentLinkType.Page;

            var linksChildren = DataService.Instance.GetContentLinks(parent,type ,ownerContentLink, "", "");
            if (linksChildren != null && linksChildren.Any())
            {
                // Each row links back to this page with the child's Id as parentId, so clicking
                // drills down a level. The Id is URL-encoded and then HTML-encoded for the
                // attribute. The Any check above keeps Aggregate from throwing on an empty list.
                tbody.InnerHtml = linksChildren.Select(x => string.Format("<tr><td>{0}</td><td><a href='Test.aspx?parentId={6}&type={5}'>{1}</a></td><td>{2}</td><td>{3}</td><td>{4}</td></tr>",
                        HttpUtility.HtmlEncode(x.Id),
                        HttpUtility.HtmlEncode(x.Title),
                        HttpUtility.HtmlEncode(x.Url),
                        x.HasChildren,
                        HttpUtility.HtmlEncode(x.Type),
                        type,
                        HttpUtility.HtmlEncode(HttpUtility.UrlEncode(x.Id))))
                    .Aggregate((a, b) => a + Environment.NewLine + b);
            }
        }
    }
}
