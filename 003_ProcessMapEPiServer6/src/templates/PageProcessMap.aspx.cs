/*
 * Page template for process map pages. Its markup uses Heading, which gives the page's Heading
 * property when it has a value and otherwise the page name, both rendered as web strings.
 */
using System;
using EPiServer;

namespace ProcessMap.EPiServer6.templates
{
    public class PageProcessMap : TemplatePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected string Heading
        {
            get
            {
                if (CurrentPage["Heading"] != null)
                {
                    return CurrentPage.Property["Heading"].ToWebString();
                }
                else
                {
                    return CurrentPage.Property["PageName"].ToWebString(); 
                }
            }
        }
    }
}
