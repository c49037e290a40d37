using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using EPiServer.Core;

namespace ProcessMap.EPiServer4.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
    /// <summary>
    /// Hidden frame page that looks up a page's URL and hands it to a callback function in the
    /// parent window.
    /// </summary>
    public class LinkEditorActionFrame : System.Web.UI.Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {

            // page id to look up url for
            string pageId = Request["pageid"];
            // name of the js callback function
            string callback = Request["callbackfunction"];
            // page language of the current page
            string pageLanguage = Request["pagelang"];
            
            // Nothing is written unless both pageid and callbackfunction are present. A
            // non-numeric pageid makes int.Parse throw.
            if (pageId != null && callback != null)
            {
                // get page info from EPiServer
                PageReference linkedPageRef = new PageReference(int.Parse(pageId));
                PageData linkedPage = EPiServer.Global.EPDataFactory.GetPage(linkedPageRef);

                string linkedPageURL = linkedPage.DetermineAutomaticURL(pageLanguage);
            
                // write a script where we first get the parent (editor) window's callback
                // function and then call it and give the correct url as an argument
                string script = @"<script type=""text/javascript"">
					var callbackNames = '" + JsEncode(callback) + @"'.split( '.' );
					var callback = parent;
					for( var i = 0; i < callbackNames.length && callback; i++ ){
						callback = callback[ callbackNames[i] ];
					}
					if( callback ){
						callback( '" + JsEncode(linkedPageURL) + @"' );
					}
					</script>";

                // send the script back to the linkEditorDialog.js which evaluates and runs it
                ClientScript.RegisterStartupScript(this.GetType(), "urlReturn", script);

            }
        }

        /// <summary>
        /// Same encoding as EPiServerBrowser.JsEncode; the two must stay in step because both feed
        /// quoted script literals.
        /// </summary>
        private static string JsEncode(string value)
        {
            if (value == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '/' || c == '-' || c == ' ')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
            }
            return sb.ToString();
        }
    }
}
