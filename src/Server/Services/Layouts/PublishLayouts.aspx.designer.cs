namespace Server.Services.Layouts
{
    public partial class PublishLayouts
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
