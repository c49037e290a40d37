/*
 * Runs inside a frame: from a page ID, an optional language and the name of a function in the
 * parent window, it loads the page and builds its link URL with the language selection added. It
 * then emits a startup script that calls that parent function with the URL. Nothing is emitted
 * unless pageid and callbackfunction are both given and the name passes the pattern check.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using EPiServer;
using EPiServer.Core;

namespace ProcessMap.EPiServer6.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
    public class LinkEditorActionFrame : Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            string pageId = Request["pageid"];
            string callbackFunction = Request["callbackfunction"];
            string pageLang = Request["pagelang"];

            // The pattern admits only dotted JavaScript identifiers such as "editor.setLink",
            // because the name is pasted into eval.
            if (pageId != null && callbackFunction != null &&
                Regex.IsMatch(callbackFunction, @"^[A-Za-z_$][\w$]*(\.[A-Za-z_$][\w$]*)*$"))
            {
                // A non-numeric pageid makes Int32.Parse throw.
                PageReference pageRef = new PageReference(Int32.Parse(pageId));

                PageData pageData;
                if (!string.IsNullOrEmpty(pageLang))
                {
                    pageData = EPiServer.DataFactory.Instance.GetPage(pageRef, new LanguageSelector(pageLang));
                }
                else
                {
                    pageData = EPiServer.DataFactory.Instance.GetPage(pageRef);
                }
                // Adds the language of the version that was loaded, so the link opens that
                // language branch.
                string linkURL = UriSupport.AddLanguageSelection(pageData.LinkURL, pageData.LanguageID);

                String jsScript =
                    @"<script type=""text/javascript"">
					var callback = eval( 'parent." + callbackFunction + @"' );
					if( callback ){
						callback( '" + HttpUtility.JavaScriptStringEncode(linkURL) + @"' );
					}
					</script>";
                ClientScript.RegisterStartupScript(GetType(), "urlReturn", jsScript);
            }
        }
    }
}
