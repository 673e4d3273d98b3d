/*
 * Renders an order confirmation page. On load it reads an order number from the request and loads
 * that order. It fills in the page only when the account ID in a decrypted request token matches
 * the order's account. It builds the recipient and item table as one HTML string grouped by
 * shipping address, then sets the totals labels. The bill-to and card panels are drawn later by
 * render delegates, registered at the end of Page_Load, that read the same pOrder field, so they
 * rely on Page_Load having set it first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Text;

using VellevanX.Core.Objects;

namespace Server.Web
{
	public class OrderConfirmation : System.Web.UI.Page
	{
		/// <summary>
		/// Holds the orderNumber request value, which is passed to GetOrder to load the order.
		/// </summary>
		private string _trackingNumber="";
		/// <summary>
		/// Set in Page_Load and read again during rendering by RenderAddressPanel and
		/// RenderCCInfoPanel.
		/// </summary>
		private VellevanOrder pOrder;

		protected System.Web.UI.WebControls.HyperLink HyperLink1;
		protected System.Web.UI.WebControls.Label Label6;
		protected System.Web.UI.WebControls.Panel Panel_PaymentMethod;
		protected System.Web.UI.WebControls.Label Label7;
		protected System.Web.UI.WebControls.Label Label8;
		protected System.Web.UI.WebControls.Label Label9;
		protected System.Web.UI.WebControls.Label Label_AdditionalPages;
		protected System.Web.UI.WebControls.Label Label_UpTo20;
		protected System.Web.UI.WebControls.Label Label_ClothBoundAlbum;
		protected System.Web.UI.WebControls.Label Label_QuantityColumn;
		protected System.Web.UI.WebControls.Label Label_ItemTotalColumn;
		protected System.Web.UI.WebControls.Label Label_CartItemsColumn;
		protected System.Web.UI.WebControls.Panel Panel_ThankYou;
		protected System.Web.UI.WebControls.Literal orderRevenue;
		protected System.Web.UI.WebControls.Literal isFirstOrderForCustomer;
		protected System.Web.UI.HtmlControls.HtmlGenericControl Body;
		protected System.Web.UI.WebControls.Label Label_TrackingNumber;
		protected System.Web.UI.WebControls.Panel Panel_BillToValue;
		protected System.Web.UI.WebControls.Panel Panel_CCInfo;
		protected System.Web.UI.WebControls.Label Label_Recipients;
		protected System.Web.UI.WebControls.Label Label_TotalSub;
		protected System.Web.UI.WebControls.Label Label_TotalShipping;
		protected System.Web.UI.WebControls.Label Label_CouponDiscount;
		protected System.Web.UI.WebControls.Label Label_Tax;
		protected System.Web.UI.WebControls.Label Label_TotalTax;
		protected System.Web.UI.WebControls.Label Label_Giftcards;
		protected System.Web.UI.WebControls.Label Label_TotalOrder;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			_trackingNumber = Request["orderNumber"];
			pOrder = new VellevanOrder((SqlCommand)null, (SqlTransaction)null);
			pOrder.GetOrder(_trackingNumber);

			// If the token does not decrypt or its account ID differs from the order's, Page_Load
			// returns early: labels keep their markup defaults and no render delegates are
			// registered. new Guid throws if accountID is not a GUID string.
			var accountToken = Account.GetDecryptedToken(Request.Params["token"]);
			if (pOrder == null || accountToken == null || new Guid(accountToken.token.accountID) != pOrder.AccountID)
				return;

			Label_TrackingNumber.Text = pOrder.OrderNumber;
			
			StringBuilder sb=new StringBuilder();
			StringBuilder projString=new StringBuilder();
			
			// Key of the address group now open; empty means no group has been opened yet.
			string currentShipToAddress=string.Empty;

			sb.Append("<TABLE width=\"100%\">");
			sb.Append("<TR bgcolor=\"#d1d5c9\">");
			sb.Append("<TD align=\"left\" width=\"30%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Recipient</TD>");
			sb.Append("<TD align=\"left\" width=\"37%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Item</TD>");
			sb.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Quantity</TD>");
			sb.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Item Price</TD>");
			sb.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Item Total</TD>");
			sb.Append("</TR>");

			// Items are grouped by runs of equal address keys, so a new recipient row starts
			// whenever the key differs from the previous item's. For keys A, A, B, A this gives
			// three rows: A with two items, B, then A again.
			foreach(VellevanOrderItem pI in pOrder.OrderItems)
			{
				// The key joins name and both address lines without separators; city, state, zip,
				// country and shipping method are not part of it.
				string address = pI.ShipToFirstName + " " +pI.ShipToLastName+ pI.ShipToAddress1+pI.ShipToAddress2;
				if (currentShipToAddress!=address)
				{
					// Before opening a new group, the previous group's buffered item rows are
					// flushed and its nested table and outer row are closed; this is skipped for
					// the first group.
					if (currentShipToAddress!=string.Empty)
					{
						sb.Append(projString.ToString());
						sb.Append("</TABLE></TD></TR>");
						projString=new StringBuilder();
					}

					sb.Append("<TR>");
					sb.Append("<TD align=\"left\" valign=\"top\" style=\"width: 30%\" class=\"orderLabelRowSmall\">");
					sb.Append(pI.ShipToFirstName + " " + pI.ShipToLastName);
					sb.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\">" + pI.ShipToAddress1 + " " + pI.ShipToAddress2 + "</p>");
					sb.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\">" + pI.ShipToCity + " " + pI.ShipToState + " " + pI.ShipToZip + "</p>");
					sb.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\">" + pI.ShipToCountry + "</p>");
					sb.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\">" + pI.ShippingMethod + "</p>");
					sb.Append("</TD>");

					// Opens a nested table across the four item columns; it is closed when the
					// next group starts or after the loop.
					sb.Append("<TD width=\"70%\" valign=\"top\" colspan=\"4\"><TABLE width=\"100%\">");

					currentShipToAddress=address;
				}

				// Item rows go into projString, not sb, so they land inside the nested table after
				// the recipient cell.
				projString.Append("<TR>");
				projString.Append("<TD align=\"left\" valign=\"top\" style=\"width: 55%;\" class=\"orderLabelRowSmall\">" + HttpUtility.HtmlEncode(pI.ProjectTitleDisplay) + " (" + pI.ProductDescription + ")" + "</TD>");
				projString.Append("<TD align=\"center\" valign=\"top\" style=\"width: 15%;\" class=\"orderLabelRowSmall\">" + pI.OrderQuantity.ToString() + "</TD>");
				// Prices use Math.Round and default ToString, not F2, so 12.5 shows as "$12.5"
				// while the totals below always show two decimals.
				projString.Append("<TD align=\"right\" valign=\"top\" style=\"width: 15%;\" class=\"orderLabelRowSmall\">$" + Math.Round(pI.GetItemPrice(),2).ToString() + "</TD>");
				projString.Append("<TD align=\"right\" valign=\"top\" style=\"height: 15%\" class=\"orderLabelRowSmall\">$" + Math.Round(pI.ItemTotal,2).ToString() + "</TD>");
				projString.Append("</TR>");
			}

			// Flushes the last group's item rows and closes its nested table and row.
			sb.Append(projString.ToString());
			sb.Append("</TABLE></TD></TR>");

			sb.Append("</TABLE>");
			Label_Recipients.Text=sb.ToString();

			double curSubTotal=pOrder.GetSubTotal();
			Label_TotalSub.Text="$"+curSubTotal.ToString("F2");
			Label_TotalShipping.Text="$"+pOrder.ShippingTotal.ToString("F2");
			Label_TotalTax.Text="$"+pOrder.TaxesTotal.ToString("F2");

			double discount=pOrder.CouponDiscount;
			// A zero discount is shown plainly; any other value is shown in red in parentheses, so
			// 5 becomes "$(5.00)".
			if(discount==0)
				Label_CouponDiscount.Text="$"+discount.ToString("F2");
			else
			{
				Label_CouponDiscount.ForeColor=System.Drawing.Color.Red;
				Label_CouponDiscount.Text="$("+discount.ToString("F2")+")";
			}

			// The gift card amount is always shown in parentheses as a deduction, even when it is
			// zero.
			Label_Giftcards.Text="$("+pOrder.GiftCardAmount.ToString("F2")+")";
			Label_TotalOrder.Text="US $"+pOrder.OrderTotal.ToString("F2");

			// These delegates run when the panels render, after Page_Load has finished.
			Panel_BillToValue.SetRenderMethodDelegate(RenderAddressPanel);
			Panel_CCInfo.SetRenderMethodDelegate(RenderCCInfoPanel);
		}
		/// <summary>
		/// Writes the bill-to block as lines separated by br tags. Fields equal to "na" in any case
		/// count as absent: the state is left off the city line, and zip, country and phone become
		/// a single space. For city "Paris" and state "NA", the city line is just "Paris". The
		/// second address line is written only when it is non-empty.
		/// </summary>
		private void RenderAddressPanel( System.Web.UI.HtmlTextWriter textWriter, System.Web.UI.Control theControl )
		{
			string address2="";
			string cityStateZip="";
			string zip="";
			string country="";
			string phone="";

			string fullName=pOrder.BillToFirstName+" "+pOrder.BillToLastName;
			string address1=pOrder.BillToAddress1;

			address2=pOrder.BillToAddress2;
				
			if(pOrder.BillToState.ToLower()!="na")
				cityStateZip=pOrder.BillToCity+", "+pOrder.BillToState;
			else
				cityStateZip=pOrder.BillToCity;

			if(pOrder.BillToZip.ToLower()!="na")
				zip=pOrder.BillToZip;
			else
				zip=" ";
				
			if(pOrder.BillToCountry.ToLower()!="na")
				country=pOrder.BillToCountry;
			else
				country=" ";
				
			if(pOrder.BillToPhone.ToLower()!="na")
				phone=pOrder.BillToPhone;
			else
				phone=" ";

			string valueStr=fullName+"<br>";
			valueStr+=address1+"<br>";

			if((address2!=null)&&(address2.Length>0))
				valueStr+=address2+"<br>";

			valueStr+=cityStateZip+"&nbsp;&nbsp;"+zip+"<br>";
			valueStr+=country+"<br>";
			valueStr+=phone;
			textWriter.Write( valueStr );
		}
		/// <summary>
		/// Writes the masked card number, then the expiry as a two-digit month, a hyphen and the
		/// year, so month 3 shows as "03-" followed by the year.
		/// </summary>
		private void RenderCCInfoPanel( System.Web.UI.HtmlTextWriter textWriter, System.Web.UI.Control theControl )
		{
			string ret=pOrder.CCMaskedNumber+"<br>";
			ret+=pOrder.CCExpMonth.ToString("00")+"-"+pOrder.CCExpYear.ToString();
			textWriter.Write( ret );
		}
		#region Web Form Designer generated code
		/// <summary>
		/// Calls the empty InitializeComponent before base.OnInit raises the Init event.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion
	}
}
