namespace Server.Services
{
    public partial class LayoutConversion
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
