namespace Server.Services.Themes
{
    
    public partial class UpdateTheme
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
