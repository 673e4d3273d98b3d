/*
 * Returns the caller's shopping cart as XML. The token identifies the account, and an optional
 * shoppingCartTypeID narrows the cart. Each cart item becomes an Item element carrying its key,
 * client id and quantity, inside a CartItems element that ReturnCodesHelper wraps.
 * IsValidPostFormat must run before the cart lookup because it sets the account token. A
 * MonitoringClass instance counts calls, successes and elapsed counter ticks; a request that fails
 * counts only as a call.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;


using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.VO;
using VellevanX.Core.DataAccessServices;

public partial class GetAccountShoppingCart : System.Web.UI.Page
{
	/// <summary>
	/// Parsed from the installationID parameter and used to check the token.
	/// </summary>
	Guid _installationID = Guid.Empty;
	string resultXML = string.Empty;

    /// <summary>
    /// Filled from the optional from and to parameters; DateTime.Parse throws on an unreadable
    /// date, which makes the request invalid.
    /// </summary>
    DateTime fromDate = DateTime.MinValue;
    DateTime toDate = DateTime.MaxValue;

	[DllImport("Kernel32.dll")]
	public static extern void QueryPerformanceCounter(ref Int64 ticks);

	AccountToken accountTokenUnEncrypted = null;

	protected void Page_Load(object sender, System.EventArgs e)
	{		
		Int64 start = 0;
		Int64 end = 0;

		Response.ContentType = "text/xml";

		try
		{
			QueryPerformanceCounter(ref start);

			MonitoringClass monitor = new MonitoringClass();
			monitor.AccountShoppingCartCall();

			// lets check the validity of the post object
			if( IsValidPostFormat() == false )
			{
				// unsuccessfull submission
				try
				{
					Logger.SystemEventLog.WriteMessage( "Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0 );

					// Any result that CheckToken wrote into resultXML is replaced with FAIL.
					resultXML = ReturnCodesHelper.BuildResultXML( ReturnCodes.FAIL );
				}
				catch {}
	
				return;
			}
			
			ShoppingCartItem shoppingCartItem = new ShoppingCartItem();
			// Nullable, and passed to GetShoppingCart as it is.
			byte? shoppingCartTypeID = FrameworkHelper.TryParse<byte>(this.Request.Params["shoppingCartTypeID"]);
			ArrayList results = shoppingCartItem.GetShoppingCart(accountTokenUnEncrypted.token.accountID, null, null, shoppingCartTypeID);

			StringBuilder resultBody = new StringBuilder();
			resultBody.Append( "<CartItems>" );
			// A null list still yields an empty CartItems element, so the response is a success
			// with no items.
			if( results != null )
			{
				foreach( ShoppingCartItem cartItem in results )
				{
					// Example: an item with PK 7, client id 3 and quantity 2 produces an Item
					// element with cartID="7" clientID="3" quantity="2".
					resultBody.Append("<Item ");
					resultBody.Append("cartID=\"");
					resultBody.Append(cartItem.PK);
					resultBody.Append("\" ");
					resultBody.Append("clientID=\"");
					resultBody.Append(cartItem.UserProjectClientID);
					resultBody.Append("\" ");
					resultBody.Append("quantity=\"");
					resultBody.Append(cartItem.Quantity);
					resultBody.Append("\" ");
					resultBody.Append(" />");
				}
			}
			resultBody.Append( "</CartItems>" );	

			this.resultXML = ReturnCodesHelper.BuildResultXML( ReturnCodes.Success, resultBody.ToString() );

			monitor.AccountShoppingCartSuccessCall();

			// Wallclock
			QueryPerformanceCounter(ref end);

			// The difference is in raw counter ticks, not in a unit of time.
			monitor.AccountShoppingCartResponseTime(end - start);
		}
		catch( Exception ex )
		{
			try 
			{ 
				Logger.SystemEventLog.WriteException( "Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0 );

				this.resultXML = ReturnCodesHelper.BuildResultXML( ReturnCodes.FAIL );
			}
			catch {}
		}
		finally
		{
			// Clearing first drops anything buffered earlier, so the XML document is the whole
			// body.
			Response.Clear();
			Response.ContentType = "text/xml";

			Response.Write( resultXML );
			Response.End();
		}
	}

	bool IsValidPostFormat()
	{
		try 
		{
            String tempInstallationID = string.Empty;

            tempInstallationID = this.Request.Params["installationID"];
            // A missing or empty installationID fails validation at once; a malformed value makes
            // new Guid throw, and the catch turns that into false.
            if (tempInstallationID == null || tempInstallationID == string.Empty)
            {
                return false;
            }
            else 
            {
               _installationID = new Guid(Request.Params["installationID"]);
            }

            // On failure, CheckToken's out value lands in resultXML, but Page_Load then replaces
            // it.
            if( TokenHelper.CheckToken( Request.Params["token"], _installationID, out accountTokenUnEncrypted, out this.resultXML ) != ReturnCodes.Success )
			    return false;
            
            string tempFromDate = this.Request.Params["from"];
            if (tempFromDate != null && tempFromDate != String.Empty)
            {
                this.fromDate = DateTime.Parse(tempFromDate);
            }

            string tempToDate = this.Request.Params["to"];
            if (tempToDate != null && tempToDate != String.Empty)
            {
                this.toDate = DateTime.Parse(tempToDate);
            }
	        return true;
		}
		catch( Exception unhandledEx )
		{
			try { Logger.SystemEventLog.WriteException( "Vellevan Server, Version 0.1.0", unhandledEx, (int)LogEvents.EXECUTION_EVENT, 0 ); }
			catch {}
			return false;
		}		
	}

	#region Web Form Designer generated code
	override protected void OnInit(EventArgs e)
	{
		//
		// CODEGEN: This call is required by the ASP.NET Web Form Designer.
		//
		InitializeComponent();
		base.OnInit(e);
	}
		
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{    

	}
	#endregion
}
