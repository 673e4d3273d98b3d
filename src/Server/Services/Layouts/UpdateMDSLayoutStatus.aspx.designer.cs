namespace Server.Services.Layouts
{
    
    public partial class UpdateTypeLayoutStatus
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
