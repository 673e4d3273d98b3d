namespace Server.Services.Themes
{
    
    public partial class PublishThemes
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
