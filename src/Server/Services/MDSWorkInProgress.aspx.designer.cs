namespace Server.Services
{
    public partial class MDSWorkInProgress
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
