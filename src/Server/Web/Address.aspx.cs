/*
 * Shows the form for adding or editing one shipping or billing address of the account named by an
 * encrypted token. Page_Load first runs IsValidPostFormat, which reads the query parameters into
 * _labelID, _installationID, _mode and _first and decrypts the token. Only then does setFields use
 * those fields to choose headings, visible sections and check box state, fill the country and
 * state lists, and copy a stored address into the inputs when editing. A _mode of 0 selects
 * shipping and any other value selects billing. A _labelID above zero means an existing address is
 * edited. Errors are logged and sent on to ErrorPage.aspx with their message.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Objects;
using System.Runtime.InteropServices;
using Core.Helpers;
using System.Web.UI.HtmlControls;

namespace Server.Web
{
	/// <summary>
	/// Summary description for Address.
	/// </summary>
	public class Address : Page
	{
		protected System.Web.UI.WebControls.Label lblPreferredShipping;
		protected System.Web.UI.WebControls.DropDownList ddlShipMethod;
		protected System.Web.UI.WebControls.Image Image5;
		protected System.Web.UI.WebControls.Image Image4;
		protected System.Web.UI.WebControls.Image Image3;
        /// <summary>
        /// Id of the address being edited, or -1 when the id parameter is missing or not a number;
        /// setFields treats any value not above zero as adding a new address.
        /// </summary>
        private int _labelID;
		private Guid			_installationID;
        /// <summary>
        /// 0 for a shipping address and anything else for billing, parsed from the mode parameter.
        /// </summary>
        private int _mode;
        /// <summary>
        /// 1 when the isFirst parameter marks the account's first address, otherwise 0; it switches
        /// setFields to the welcome wording and the continue button.
        /// </summary>
        private int _first;
        /// <summary>
        /// Decrypted token set by IsValidPostFormat; its account id keys the address lookup in
        /// setFields.
        /// </summary>
        private AccountToken accountTokenUnEncrypted;
		protected System.Web.UI.HtmlControls.HtmlForm AddressForm;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lblSubHeading;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lblSubHeadingMessage;
		protected System.Web.UI.WebControls.TextBox txtLabel;
		protected System.Web.UI.HtmlControls.HtmlInputHidden labelID;
		protected System.Web.UI.HtmlControls.HtmlImage btnDelete;
		protected System.Web.UI.HtmlControls.HtmlSelect Ecom_ShipTo_Postal_Name_Prefix;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Name_First;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Name_Last;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Street_Line1;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Street_Line2;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_City;
		protected System.Web.UI.WebControls.DropDownList ddlCountry;
		protected System.Web.UI.HtmlControls.HtmlGenericControl Ecom_ShipTo_Postal_StateProvDiv;
		protected System.Web.UI.WebControls.DropDownList Ecom_ShipTo_Postal_StateProv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl Ecom_ShipTo_Postal_StateProvTextDiv;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_StateProvText;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_PostalCode;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Telecom_Phone_Number;
		protected System.Web.UI.WebControls.CheckBox chkboxDefaultAddress;
		protected System.Web.UI.WebControls.CheckBox checkBillingShipping;
		protected System.Web.UI.HtmlControls.HtmlGenericControl paymentInfoDiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lblCCHeading;
		protected System.Web.UI.HtmlControls.HtmlInputText cardNumber;
		protected System.Web.UI.HtmlControls.HtmlInputText cardSecurityCode;
		protected System.Web.UI.HtmlControls.HtmlSelect expiresMonth;
		protected System.Web.UI.HtmlControls.HtmlSelect expiresYear;
		protected System.Web.UI.HtmlControls.HtmlGenericControl btnOKDiv;
		protected System.Web.UI.HtmlControls.HtmlImage btnOK;
		protected System.Web.UI.HtmlControls.HtmlGenericControl btnBackDiv;
		protected System.Web.UI.HtmlControls.HtmlImage btnBack;
		protected System.Web.UI.HtmlControls.HtmlGenericControl cardDisclaimerDiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl cardDisclaimer;
        /// <summary>
        /// Windows high-resolution tick counter; Page_Load takes a reading before and after its
        /// work and reports the difference as the response time.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

		protected void Page_Load(object sender, System.EventArgs e)
		{
            long timerStart = 0;
            long timerEnd = 0;
            try
            {
                QueryPerformanceCounter(ref timerStart);

                VellevanX.Core.MonitoringClass counter = new VellevanX.Core.MonitoringClass();
                counter.AddressPageCall();
                // Get params values from query string
				if (!IsValidPostFormat())
				{
					// Server.Transfer ends processing of this page by throwing, so setFields is
					// never reached with unparsed fields.
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Address: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
					this.Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
				}

                // Attached only once the parameters are valid, so an exception raised before this
                // line reaches Page.Error without this handler.
                this.Error += new EventHandler(Address_Error);
				// Page.ErrorPage comes from the cached application settings; ASP.NET sends
				// unhandled errors there when custom errors are enabled.
				this.ErrorPage = (string)Core.Helpers.ServerDataCache.Instance.AppValues["ErrorPageURL"];

                setFields();

                Ecom_ShipTo_Postal_Name_First.Focus();

                counter.AddressPageSuccessCall();
                QueryPerformanceCounter(ref timerEnd);
                // Elapsed ticks between the two counter readings; this is recorded only when
                // nothing above threw.
                counter.AddressPageResponseTime(timerEnd - timerStart);
			}
			catch(Exception error)
			{
				// The exception is logged and rethrown so Page.Error still fires and Address_Error
				// can move to the error page.
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
				throw;
			}
		}

		/// <summary>
		/// Handles Page.Error. It takes the pending exception and clears it so ASP.NET does not
		/// render its own error response. It then logs the exception and transfers to
		/// ErrorPage.aspx with the URL-encoded message. Failures other than the transfer's own
		/// abort are ignored.
		/// </summary>
		private void Address_Error(object sender, EventArgs e)
		{
			Exception error = Server.GetLastError();
			Context.ClearError();

			string msg = error.Message;
			try
			{
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
				this.Server.Transfer("ErrorPage.aspx?msg=" + Server.UrlEncode(msg));
			}
			catch (System.Threading.ThreadAbortException)
			{
				// This happens because we've done a Server.Transfer up above
				throw;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Builds the form from _labelID, _mode and _first, so it must run after IsValidPostFormat.
		/// When editing, the stored address is loaded here and copied into the inputs later. When
		/// adding, the AccountAddress stays freshly constructed, but its name, country and state
		/// values still feed the label and the list selections.
		/// </summary>
		private void setFields()
		{
            try
            {
                AccountAddress address = new AccountAddress();
                bool useNew = true;
                if (_labelID > 0)
                {
                    // Loads the stored address of the requested type for the token's account; the
                    // same object is read again further down.
                    address.GetAddressByID(accountTokenUnEncrypted.token.accountID, _labelID, _mode == 0 ? AccountAddress.AddressType.Shipping : AccountAddress.AddressType.Billing);
                    lblSubHeading.InnerHtml = _mode == 0 ? "Edit Shipping Address" : "Edit Billing Address";
                    // When editing, the payment fields and the card disclaimer are hidden, and the
                    // delete button is shown only in this branch.
                    paymentInfoDiv.Visible = false;
                    paymentInfoDiv.InnerHtml = "";
                    btnDelete.Visible = true;
                    cardDisclaimer.Visible = false;
                    useNew = false;
                }
                else
                {
                    if (_mode == 0)
                    {
                        lblSubHeading.InnerHtml = "Add Shipping Address";
                        paymentInfoDiv.Visible = false;
                        paymentInfoDiv.InnerHtml = "";
                        cardDisclaimer.Visible = false;
                    }
                    else
                    {
                        lblSubHeading.InnerHtml = "Add Billing Address";

						//setup years prior to writing, because fields weren't loading initially
						//this into if ending above so when editing doesn't get redone
						for (int i = DateTime.Today.Year; i < DateTime.Today.Year + 10; i++)
						{
							// Adds ten years, from the current year through nine years later; this
							// branch runs only for a new billing address.
							ListItem y = new ListItem(i.ToString(), i.ToString());
							expiresYear.Items.Add(y);
						}
						// Selects the current month by position, so in March index 2 is chosen.
						expiresMonth.SelectedIndex = DateTime.Today.Month - 1;

                        // Card fields stay visible only for a first-time new billing address.
                        if(_first != 1)
                        {
                            paymentInfoDiv.Visible = false;
                            cardDisclaimer.Visible = false;
                            paymentInfoDiv.InnerHtml = "";
                        }
                    }
                    btnDelete.Visible = false;
                    // Provisional value; for a new address it is replaced further down by whether
                    // _first is 1.
                    checkBillingShipping.Checked = true;
                    if (_first == 1)
                    {
                        // In the first-time flow the OK button becomes a continue button and the
                        // back button is hidden.
                        btnOK.Src = "images/continue.jpg";
                        btnBackDiv.Visible = false;
                        if (_mode == 0)
                        {
                            lblSubHeading.InnerHtml = "Welcome! Get started by entering a shipping address.";
                            lblSubHeadingMessage.InnerHtml = "<br />Once you've entered a shipping address below, you will proceed to the order page where you can customize your order.";
                        }
                    }
                }
                // Writes the id, which is -1 for a new address, into the hidden input so it is
                // posted back with the form.
                labelID.Value = _labelID.ToString();

				if (_mode == 0)
				{
					checkBillingShipping.Text = "Also make this my billing address";
				}
				else
				{
					checkBillingShipping.Text = "Also make this my shipping address";
					// In billing mode the box is hidden, so it only matters for shipping
					// addresses.
					checkBillingShipping.Visible = false;
				}

                DALCountry dataCountry = new DALCountry();
                // Each entry is a string of the form code:name, split on the colon below.
                ArrayList availableCountries = dataCountry.GetAvailableCountries();

                //loop over and set up the items.
                string availableCountriesItem = null, countryISOCodeTemp = null, countryNameTemp = null;
                // Stays 0, the first country, when no entry matches the address's country code.
                int selectedIndex = 0;
                foreach (object countryObj in availableCountries)
                {
                    availableCountriesItem = (string)countryObj;
                    string[] availableCountriesArray = System.Text.RegularExpressions.Regex.Split(availableCountriesItem, ":");
                    countryISOCodeTemp = availableCountriesArray[0];
                    if (countryISOCodeTemp == address.CountryISOCode)
                    {
                        // The item count before the Add equals the index the new item receives.
                        // With entries US:United States and CA:Canada and a stored code of CA,
                        // selectedIndex becomes 1.
                        selectedIndex = ddlCountry.Items.Count;
                    }
                    countryNameTemp = availableCountriesArray[1];
                    ddlCountry.Items.Add(new ListItem(countryNameTemp, countryISOCodeTemp));
                }

                ddlCountry.SelectedIndex = selectedIndex;

                // Country info
                txtLabel.Text = address.FirstName + " " + address.LastName;
				if (!useNew)
				{
					// An existing address keeps its label read-only.
					txtLabel.ReadOnly = true;
					// Falls back to the first title; if several items carry the stored title, the
					// last one wins.
					Ecom_ShipTo_Postal_Name_Prefix.SelectedIndex = 0;
					for (int i = 0; i < Ecom_ShipTo_Postal_Name_Prefix.Items.Count; i++)
					{
						if (Ecom_ShipTo_Postal_Name_Prefix.Items[i].Value == address.Title)
						{
							Ecom_ShipTo_Postal_Name_Prefix.SelectedIndex = i;
						}
					}
					Ecom_ShipTo_Postal_Name_First.Text = address.FirstName;
					Ecom_ShipTo_Postal_Name_Last.Text = address.LastName;
					Ecom_ShipTo_Postal_Street_Line1.Text = address.Address;
					Ecom_ShipTo_Postal_Street_Line2.Text = address.Address2;
					Ecom_ShipTo_Postal_City.Text = address.City;
					Ecom_ShipTo_Postal_PostalCode.Text = address.ZipCode;

                    Ecom_ShipTo_Telecom_Phone_Number.Text = address.Phone;

					// The default flag read depends on the mode: default shipping for 0 and
					// default billing otherwise.
					chkboxDefaultAddress.Checked = (_mode == 0) ? address.IsDefaultShipping : address.IsDefaultBilling;
					// Checked only when the stored address is both a billing and a shipping
					// address.
					checkBillingShipping.Checked = address.Billing && address.Shipping;
				}
				else
				{
					// For a new address this overrides the earlier true, so only the first-time
					// flow starts checked.
					checkBillingShipping.Checked = _first == 1;
				}

				// Set State list

				Ecom_ShipTo_Postal_StateProv.Items.Clear();

                // States come from the country selected above, which for a new address is the
                // first list entry.
                ArrayList states = dataCountry.GetAvailableStates(ddlCountry.SelectedItem.Value, false);
				// For a country with a restricted state list, an empty item goes first so that no
				// state is preselected.
				if (states.Count > 0 && states[0].ToString() != "*") // first state could be "*", it means all states are allowed
				{
					Ecom_ShipTo_Postal_StateProv.Items.Add("");
				}
                for (int i = 0; i < states.Count; i++)
				{
					Ecom_ShipTo_Postal_StateProv.Items.Add(states[i].ToString());
				}
                // Items[0] is either * or the empty item added above; an empty state list leaves
                // no items, and this index then throws. With *, the free-text box shows the stored
                // state and the drop-down is hidden; otherwise the drop-down is shown with the
                // stored state selected.
                if (AddressValidators.StatesNotValidated(Ecom_ShipTo_Postal_StateProv.Items[0].Value))
                {
                    Ecom_ShipTo_Postal_StateProvText.Text = address.State;
                    Ecom_ShipTo_Postal_StateProvDiv.Attributes["style"] = "display:none";
                }
                else
                {
                    Ecom_ShipTo_Postal_StateProvTextDiv.Attributes["style"] = "display:none";
                    Ecom_ShipTo_Postal_StateProv.SelectedValue = address.State;
                }
            }
            catch (Exception error)
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
                throw;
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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion

		/// <summary>
		/// Reads and checks the query parameters, filling the fields setFields depends on. It
		/// returns false when installationID is not a GUID, mode or isFirst is not an integer, the
		/// token cannot be decrypted, or the token belongs to another installation. A bad or
		/// missing id is not a failure and becomes -1.
		/// </summary>
		private bool IsValidPostFormat()
		{
			try
			{
                try
                {
                    _labelID = int.Parse(Request["id"]);
                }
                catch
                {
                    _labelID = -1;
                }
				_installationID = new Guid(Request.Params["installationID"]);
                _mode = int.Parse(Request.Params["mode"]);
                // A missing or empty isFirst counts as 0; a non-numeric value throws and makes the
                // whole check fail.
                if(!string.IsNullOrEmpty(Request.Params["isFirst"]))
                    _first = int.Parse(Request.Params["isFirst"]);
                else _first = 0;

                accountTokenUnEncrypted = VellevanX.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);
                if (accountTokenUnEncrypted == null)
                    return false;
                // The token's installation id is compared with the GUID in N format, which is 32
                // hex digits without hyphens.
                if (accountTokenUnEncrypted.token.installationID != _installationID.ToString("N"))
                    return false;

                return true;
			}
			catch (Exception error)
			{
                try
                {
                    // Logging failures are swallowed so the method still returns false.
                    Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
                }
                catch { }
				return false;
			}
		}

		protected void Ecom_ShipTo_Postal_StateProv_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		}
	}
}
