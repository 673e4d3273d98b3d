namespace Server.Services.Themes
{
    
    public partial class GetThemeNav
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
