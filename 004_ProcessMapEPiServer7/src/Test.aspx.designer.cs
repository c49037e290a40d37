namespace ProcessMap.EPiServer7
{
    public partial class Test
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl main;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tbody;
    }
}
