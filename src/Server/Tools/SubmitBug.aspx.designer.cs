namespace Server.Tools
{
    public partial class SubmitBug
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
