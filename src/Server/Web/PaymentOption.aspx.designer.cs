namespace Server.Web
{
    public partial class PaymentOption
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm PaymentForm;
        protected global::System.Web.UI.HtmlControls.HtmlInputText cardNumber;
        protected global::System.Web.UI.HtmlControls.HtmlSelect expiresMonth;
        protected global::System.Web.UI.HtmlControls.HtmlSelect expiresYear;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl btnOKDiv;
        protected global::System.Web.UI.HtmlControls.HtmlImage btnOK;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl btnBackDiv;
        protected global::System.Web.UI.HtmlControls.HtmlImage btnBack;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl cardDisclaimerDiv;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl cardDisclaimer;
    }
}
