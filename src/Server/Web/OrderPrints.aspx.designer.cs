namespace Server.Web
{
    public partial class OrderPrints
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.WebControls.Literal thumbnailURL;
        protected global::System.Web.UI.WebControls.Literal projectStyle;
        protected global::System.Web.UI.WebControls.Literal priberoBalance;
        protected global::System.Web.UI.WebControls.Literal orderOptions;
        protected global::System.Web.UI.WebControls.Literal projectPages;
        protected global::System.Web.UI.WebControls.Literal projectPagesXML;
        protected global::System.Web.UI.WebControls.Literal defaultCover;
        protected global::System.Web.UI.WebControls.Literal recipients;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl Label1;
    }
}
