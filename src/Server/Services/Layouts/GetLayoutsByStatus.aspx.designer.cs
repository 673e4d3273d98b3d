namespace Server.Services.Layouts
{
    public partial class GetLayoutsByStatus
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
