namespace Server.Services.Themes
{

    public partial class UpdateThemeStatus
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
