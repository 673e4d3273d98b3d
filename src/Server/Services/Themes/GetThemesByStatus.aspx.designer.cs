namespace Server.Services.Themes
{
    
    public partial class GetThemesByStatus
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
