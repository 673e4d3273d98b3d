namespace Server.Services.Layouts
{

    public partial class MDSUpdateTypeLayout
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
