namespace Server.Services.Themes
{
    
    public partial class AddTheme
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
