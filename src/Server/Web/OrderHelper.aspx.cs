/*
 * Answers checkout requests with XML. On a first, non-postback request, Page_Load reads the ID
 * value and runs one case: a state or shipping lookup, saving or removing addresses and payment
 * options, a gift card or coupon lookup, or placing and finishing orders. Most cases decrypt the
 * token parameter with Account.GetDecryptedToken and answer INVALID_TOKEN when that gives null.
 * Any exception is logged to the system event log and answered with INTERNAL_SERVER_ERROR XML.
 * ProcessOrder builds an order from the billing, recipient and item parameters, validates it,
 * saves it and charges it. It then reports failure, returns a PayPal redirect, or confirms the
 * order and calls SetOrderToProcess to queue an email and a renderer job; case 15 later finishes a
 * PayPal order the same way.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using System.Text;
using System.Net.Security;

using VellevanX.Core;
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;
using VellevanX.Core.Objects;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.DataAccessServices;
using Logger = VellevanX.Core.Logger;

namespace Server.Web
{
	/// <summary>
	/// Every case clears the buffered response, writes its XML as text/xml and ends the request. No
	/// case renders page markup, and nothing is kept between requests except what the data classes
	/// store.
	/// </summary>
	public class OrderHelper : System.Web.UI.Page
    {
        /// <summary>
        /// Source name for most event-log writes in this page. SetBilling, SetPayment and
        /// SetShipping pass their own method name as the source instead.
        /// </summary>
        private const string EventLogSource = "Vellevan Server, Version 0.1.0";
        /// <summary>
        /// Event ID attached to every log entry written here, together with MainTaskCategory.
        /// </summary>
        private const int OrderEventID = 4097;
        private const short MainTaskCategory = 0;
        /// <summary>
        /// QueueEmail compares this with porder.BrandID. A yearbook confirmation for an order of
        /// this brand is BCC'd to CSPConfirmationsEmail instead of YearbookBCCEmail.
        /// </summary>
        private const int YearbooksCspBrandID = 1;

		protected System.Web.UI.HtmlControls.HtmlForm form1;
		
		/// <summary>
		/// Reads every input from the request and answers within the same call. Response.End stops
		/// the request, so control does not come back to the switch after a case has written its
		/// reply.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
            // Postbacks are never served. The else branch clears the response and ends it with an
            // empty body.
            if(!IsPostBack)
            {
                 
                // ID picks the operation. A missing or unknown value falls to default, which sends
                // an empty body and not an error code.
                string requestType = Request["ID"];
                string	session_token = (string)Session["token"];
                AccountToken accountToken = null;
                string installationID = null;

                // Each case fills responseXML. It stays empty when a case writes nothing, for
                // example case 6 when country or state is missing, and then an empty text/xml body
                // goes out.
                string responseXML = string.Empty;

                switch(requestType)
                {
                    // State lookup for a country. It needs no token and has no catch here, so an
                    // exception from DALCountry leaves Page_Load instead of becoming
                    // INTERNAL_SERVER_ERROR XML.
                    case "3":
                        #region GET_AVAILABLE_STATES
                        {
                            string country = Request["country"];

                            string resultXML = "";

                            // A null or empty country gives an empty body and DALCountry is not
                            // called.
                            if((country != null) && (country != string.Empty))
                            {
                                DALCountry dalCountry = new DALCountry();
                                resultXML = dalCountry.GetAvailableStatesXML(country, false);
                            } 

                            // Clear drops anything the page has already buffered, so the body is
                            // only the XML. End then stops the request, so the break after it is
                            // not reached.
                            Response.Clear();
                            Response.ContentType = "text/xml";
                            Response.Write(resultXML);
                            Response.End();
                        }
                        #endregion
                        break;

                    // Saves an address and, when a card number is posted too, a payment option in
                    // the same request. The reply is whatever the last save wrote into
                    // responseXML.
                    case "4":
                        #region ADD_UPDATE_ADDRESS
                        string labelID;
                        try
                        {
                            // labelID is parsed as a long below. A missing or non-numeric value
                            // throws, and the catch answers INTERNAL_SERVER_ERROR.
                            labelID = Request.Params["labelID"];
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if(accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                // Every text field is copied as received. AddUpdateAccountAddress
                                // later validates the zip and phone and strips characters from the
                                // other fields before saving.
                                AccountAddress address = new AccountAddress();
                                address.ID = long.Parse(labelID);
                                address.Title = Request.Params["title"];
                                address.FirstName = Request.Params["firstname"];
                                address.LastName = Request.Params["lastname"];
                                address.Address = Request.Params["address"];
                                address.Address2 = Request.Params["address2"];
                                address.City = Request.Params["city"];
                                address.State = Request.Params["state"];
                                address.ZipCode = Request.Params["zipcode"];
                                address.CountryISOCode = Request.Params["countryisocode"];
                                address.Phone = Request.Params["phone"];

                                // billing and shipping default to false when absent. A value that
                                // bool.Parse cannot read, anything other than true/false in any
                                // case, throws and ends the case with INTERNAL_SERVER_ERROR.
                                if(Request.Params["billing"] != null)
                                {
                                    address.Billing = bool.Parse(Request.Params["billing"]);
                                }                                
                                else
                                {
                                    address.Billing = false;
                                }
                                
                                if(Request.Params["shipping"] != null)
                                {
                                    address.Shipping = bool.Parse(Request.Params["shipping"]);
                                }                                
                                else
                                {
                                    address.Shipping = false;
                                }

                                // defaultAddress is read only for a flag that is set, and then it
                                // is required. For example billing=true, shipping=true,
                                // defaultAddress=true makes the address the default for both
                                // kinds, while shipping=false leaves IsDefaultShipping false
                                // whatever defaultAddress says.
                                if (address.Shipping == true)
                                    address.IsDefaultShipping = bool.Parse(Request.Params["defaultAddress"]);
                                else
                                    address.IsDefaultShipping = false;

                                if (address.Billing == true)
                                    address.IsDefaultBilling = bool.Parse(Request.Params["defaultAddress"]);
                                else
                                    address.IsDefaultBilling = false;

                                // newAddress and editingMode are required. Both are parsed before
                                // anything is saved, so a bad value stores nothing.
                                bool isNewAddress = bool.Parse(Request.Params["newAddress"]);

                                int editingMode = int.Parse(Request.Params["editingMode"]);

                                // The payment part runs only after a successful address save. On a
                                // validation or save failure, responseXML already holds that error
                                // and is sent as it is.
                                if(AddUpdateAccountAddress(accountToken, address, isNewAddress, editingMode, ref responseXML))
                                {
                                    // The card number is optional here. Its presence alone decides
                                    // whether a payment option is also saved.
                                    string accountNumber = Request.Params["card"];

                                    // if we do correctly create the address we should check if they added a payment portion and do the same
                                    if((accountNumber != null) && accountNumber != string.Empty)
                                    {
                                        AccountPayment paymentOption = new AccountPayment();
                                        // The payment option is bound to the account in the
                                        // decrypted token, never to an account value from the
                                        // request.
                                        paymentOption.AccountID = new Guid(accountToken.token.accountID);
                                        // Only the encrypted form of the number goes onto the
                                        // option. The plain digits survive only as the last four
                                        // in the label.
                                        paymentOption.CreditCardNumber = VellevanEncryptionModule.processField("VellevanX.Payment", "CreditCard", accountNumber, VellevanEncryptionModule.Operations.encrypt);
                                        // A 16-digit value ending in 1234 gives the label
                                        // 'xxxx-xxxx-xxxx-1234'. A value shorter than four
                                        // characters makes Substring throw, and the catch then
                                        // answers INTERNAL_SERVER_ERROR even though the address is
                                        // already saved.
                                        paymentOption.CreditCardLabel = "xxxx-xxxx-xxxx-" + Request.Params["card"].Substring(Request.Params["card"].Length - 4);
                                        // A missing or bad expiry month, expiry year,
                                        // defaultPayment or newPaymentOption also throws after the
                                        // address has been saved, so the reply reports an error
                                        // for a half-done request.
                                        paymentOption.ExpiresMonth = short.Parse(Request.Params["expiresMonth"]);
                                        paymentOption.ExpiresYear = short.Parse(Request.Params["expiresYear"]);
                                        paymentOption.IsDefault = bool.Parse(Request.Params["defaultPayment"]);

                                        bool bCreate = bool.Parse(Request.Params["newPaymentOption"]);
                                        // On success this replaces the address reply. The client
                                        // then receives the payment option's id but no labelID or
                                        // isPOBox.
                                        AddUpdatePaymentOption(accountToken, paymentOption, bCreate, ref responseXML);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A new StackFrame taken here names the current method, Page_Load, in
                            // the log entry. Every catch in the switch logs the same way.
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();                        
                        #endregion
                        break;

                    case "5":
                        #region DEL_ADDRESS
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if (accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                AccountAddress address = new AccountAddress();
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Shipping options for a product and destination. This lookup needs no token.
                    case "6":
                        #region GET_AVAILABLE_SHIPPING_OPTIONS
                        try
                        {
                            string country = Request["country"];
                            string state = Request["state"];
                            // productType is required and a bad value throws. productSubType is
                            // optional and stays -1 when absent, and that -1 is passed on to
                            // DALShipping as it is.
                            int productType = int.Parse(Request["productType"]);
                            int productSubType = -1;

                            if (Request["productSubType"] != null)
                            {
                                productSubType = int.Parse(Request["productSubType"]);
                            }

                            // Both country and state must be non-empty. Otherwise the DAL is not
                            // called and the body is empty.
                            if((country != null) && (country != string.Empty) && (state != null) && (state != string.Empty))
                            {
                                DALShipping dalShipping = new DALShipping();
                                responseXML = dalShipping.GetAvailableShippingOptionsXML(productType, productSubType, country, state);
                            } 
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Lists the payment options of the token's account. DALAccount writes the XML
                    // straight into responseXML through the ref parameter.
                    case "7":
                        #region ACCOUNT_GET_PAYMENT_OPTIONS
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if(accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                DALAccount dalAccount = new DALAccount();
                                dalAccount.AccountGetPaymentOptions(accountToken.token.accountID, ref responseXML);
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Creates or updates a payment option. Unlike case 4, the card is optional
                    // here and does not decide whether a save happens.
                    case "8":
                        #region ADD_UPDATE_PAYMENT_OPTION
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if(accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                AccountPayment paymentOption = new AccountPayment();
                                string accountNumber = Request.Params["card"];
                                
                                // paymentID is required for creates as well as updates, and a
                                // non-numeric value throws before anything is saved.
                                paymentOption.ID = int.Parse(Request.Params["paymentID"]);
                                paymentOption.AccountID = new Guid(accountToken.token.accountID);

                                // Without a card value, the number and label are handed to
                                // SavePaymentMethod as null. With one, they are built exactly as
                                // in case 4: encrypted number and last-four label.
                                if ((accountNumber != null) && (accountNumber != string.Empty))
                                {
                                    paymentOption.CreditCardNumber = VellevanEncryptionModule.processField("VellevanX.Payment", "CreditCard", accountNumber, VellevanEncryptionModule.Operations.encrypt);
                                    paymentOption.CreditCardLabel = "xxxx-xxxx-xxxx-" + Request.Params["card"].Substring(Request.Params["card"].Length - 4);
                                }
                                else
                                {
                                    paymentOption.CreditCardNumber = null;
                                    paymentOption.CreditCardLabel = null;
                                }

                                paymentOption.ExpiresMonth = short.Parse(Request.Params["expiresMonth"]);
                                paymentOption.ExpiresYear = short.Parse(Request.Params["expiresYear"]);
                                paymentOption.IsDefault = bool.Parse(Request.Params["defaultPayment"]);

                                // newPaymentOption becomes the bCreate flag that picks insert or
                                // update in SavePaymentMethod.
                                bool bCreate = bool.Parse(Request.Params["newPaymentOption"]);

                                AddUpdatePaymentOption(accountToken, paymentOption, bCreate, ref responseXML);
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();                        
                        #endregion
                        break;

                    // Returns the token account's addresses as built by
                    // GetAllShippingAddressesXML.
                    case "9":
                        #region GET_ADDRESSES
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if(accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                AccountAddress address = new AccountAddress();
                                responseXML = address.GetAllShippingAddressesXML(accountToken.token.accountID);
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Removes one payment option of the token's account.
                    case "10":
                        #region DEL_PAYMENT_OPTION
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);
                            installationID = Request.Params["installationID"];
                            // paymentID is parsed before the token check. A bad paymentID
                            // therefore answers INTERNAL_SERVER_ERROR even when the token is also
                            // invalid.
                            int paymentID = int.Parse(Request.Params["paymentID"]);

                            // A missing installationID is answered as INVALID_TOKEN, the same as a
                            // bad token. Beyond that check, its value is not used.
                            if(accountToken == null || installationID == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                AccountPayment accountPayment = new AccountPayment();

                                // The removal is limited to the token's account id paired with the
                                // posted payment id. A false return is answered with
                                // INTERNAL_SERVER_ERROR and no description.
                                if(accountPayment.RemoveAccountPayment(accountToken.token.accountID, paymentID))
                                {
                                    responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
                                }
                                else
                                {
                                    responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Checkout. ProcessOrder builds, saves and charges the order and fills
                    // responseXML itself.
                    case "11":
                        #region ORDER_PROCESS
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if(accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                // Validation failures inside ProcessOrder throw ArgumentException.
                                // They land in the catch below and go back as
                                // INTERNAL_SERVER_ERROR, not as a specific code.
                                ProcessOrder(accountToken, ref responseXML);
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // The gift card lookup needs a valid token, but only the code is passed to
                    // DALGiftCard, not the account.
                    case "12":
                        #region GET_GIFT_CARD
                        // Need to validate the balance of a gift card
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if(accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                string code = Request.Params["code"];
                                DALGiftCard giftCardDAL = new DALGiftCard();
                                // A null code is passed through unchanged, and DALGiftCard writes
                                // its own reply into responseXML.
                                giftCardDAL.GetGiftCard(code, ref responseXML);
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Coupon check for a product type. Both productType and productSubType are
                    // required here, unlike case 6 where the subtype is optional.
                    case "13":
                        #region GET_COUPON
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if (accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                // The coupon code is passed as received. ProcessOrder uppercases
                                // the code it stores on an order, but this lookup does not.
                                string code = Request.Params["couponCode"];
                                int productType = int.Parse(Request.Params["productType"]);
                                int subProductType = int.Parse(Request.Params["productSubType"]);

                                DALCoupon couponDAL = new DALCoupon();
                                couponDAL.GetCouponXML(code, accountToken.token.accountID, productType, subProductType, ref responseXML);
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Deletes an address by id. labelID (long) and mode (int) are both required,
                    // and parse errors end in INTERNAL_SERVER_ERROR.
                    case "14":
                        #region DEL_ADDRESS_BY_ID
                        try
                        {
                            accountToken = Account.GetDecryptedToken(Request.Params["token"]);

                            if (accountToken == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_TOKEN);
                            }
                            else
                            {
                                AccountAddress address = new AccountAddress();

                                if (!address.RemoveAccountAddressByID(accountToken.token.accountID, long.Parse(Request.Params["labelID"]), int.Parse(Request.Params["mode"])))
                                {
                                    // Unlike case 10, a failed removal carries an ErrorDescription
                                    // element in the reply.
                                    responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR, "<ErrorDescription>Error Deleting Record</ErrorDescription>");
                                }
                                else
                                {
                                    responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Finishes a PayPal order. No token is read; the order is found only by
                    // orderNumber.
                    case "15":
                        #region PAYPAL_ORDER_PROCESS
                        try
                        {
                            string orderNumber = Request.Params["orderNumber"];
                            // Only the presence of postprocess matters, not its value. When
                            // present it is passed as ProcessPaypalPayment's cancelled flag, which
                            // returns before the order is loaded.
                            bool bPostprocess = (Request.Params["postprocess"] != null);

                            // A missing orderNumber gets its own INVALID_ORDER_NUMBER code. An
                            // empty one is passed on and fails when the order is read.
                            if (orderNumber == null)
                            {
                                responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_ORDER_NUMBER);
                            }
                            else
                            {
                                ProcessPaypalPayment(orderNumber, bPostprocess, ref responseXML);
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                            responseXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR);
                        }
                        Response.Clear();
                        Response.ContentType = "text/xml";
                        Response.Write(responseXML);
                        Response.End();
                        #endregion
                        break;

                    // Unknown IDs get an empty response with no error XML.
                    default:
                        Response.Clear();
                        Response.End();
                        break;
                }
            }
            else
            {
                Response.Clear();
                Response.End();
            }
		}

        /// <summary>
        /// Builds the suffix of per-item field names. For example recipient 1, item 0 gives '1_0',
        /// so that item's quantity comes from 'quantity1_0' and its product from 'productID1_0'.
        /// </summary>
        private string BuildRecipientItemKey(int recipient, int product)
        {
            return recipient.ToString() + "_" + product.ToString();
        }

        /// <summary>
        /// Completes an order that ProcessOrder left at result code 10, the code it pairs with a
        /// PayPal redirect. Problems with the order throw ArgumentException, which case 15 turns
        /// into INTERNAL_SERVER_ERROR.
        /// </summary>
        private void ProcessPaypalPayment(string orderNumber, bool cancelled, ref string resultXML)
        {
            // When cancelled, the invalid-payment message goes back and the stored order is
            // neither read nor changed.
            if (cancelled)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ORDERPROCESS_INVALID_PAYMENT, 
                    "Your paypal payment was cancelled. Please start the order process again");
                return;
            }

            VellevanOrder orderHelper = new VellevanOrder();
            // GetOrder loads the order into orderHelper. If it cannot be read, a warning is logged
            // and the call throws.
            if(!orderHelper.GetOrder(orderNumber))
            {
                Logger.Logger.SystemEventLog.WriteMessage(EventLogSource, "Paypal Payment Processing: Order <" + orderNumber + "> can't be read.", System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);
                throw new System.ArgumentException("Error Validating Order");
            }
            // Only orders still at result code 10 may be confirmed. Any other code is logged and
            // rejected, so a second call for an order whose code has moved on is refused.
            if (orderHelper.VerisignResultCode != 10)
            {
                Logger.Logger.SystemEventLog.WriteMessage(EventLogSource, "Paypal Payment Processing: Order <" + orderNumber + "> can't be processed as paypal since status is not 10.", System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);
                throw new System.ArgumentException("Error Validating Order");          
            }

            // On success, the confirmation XML is built first and the email and renderer job are
            // queued afterwards. A null token is passed, so the email's %Token% placeholder is
            // left empty.
            if(orderHelper.ConfirmPayPalPayment(String.Empty, -1))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, BuildOrderConfirmationXML(orderHelper));
                SetOrderToProcess(orderHelper, null);
            }
            else
            {
                // A failed confirmation leaves the order as it is; no alert mail is sent here,
                // unlike ProcessOrder.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR, "Error processing Paypal payment");
            }
        }
        
        /// <summary>
        /// Builds the order from request fields in this order: billing, recipients and items,
        /// validation, server state, payment, save, charge, reply. Any ArgumentException thrown
        /// along the way leaves before saving, except failures after SaveOrder, which leave a saved
        /// order behind.
        /// </summary>
        private void ProcessOrder(AccountToken accountToken, ref string resultXML)
        {
            bool bPayPalPayment = false;
            bool recipientFound = true;
            VellevanOrder porder;
            string orderNumber = String.Empty;

            porder = new VellevanOrder();
            // The order's account comes from the token. The billing address (billingID) must
            // belong to that account, or SetBilling throws.
            porder.AccountID = new Guid(accountToken.token.accountID);

            //Set billing information
            SetBilling(accountToken.token.accountID, int.Parse(Request.Params["billingID"]), porder);

            // paypal only has to be present; its value is ignored. It switches SetPayment to
            // PayPal placeholders and is passed to ProcessPayment.
            if (Request.Params["paypal"] != null)
            {
                bPayPalPayment = true;
            }
            porder.DoNotDeliver = false;
            porder.DoNotDispatch = false;

            porder.EmailAddress = Request.Params["confirmationEmail"];
            // The result fields start empty and at 0. ProcessPayment sets the code that the branch
            // at the end of this method reads.
            porder.PaymentResult = "";
            porder.VerisignResultCode = 0;

            //Save gift card and coupon information
            porder.GiftCardsUsed = GetGiftCardsUsed(Request.Params["giftCardsUsed"]);
            // GetGiftCardsUsed has already parsed giftCardsUsed into a table of pairs. The amount
            // starts at 0 here, before the order is saved.
            porder.GiftCardAmount = 0;
            porder.CouponCode = Request.Params["couponCode"];
            // A missing coupon code stays null. Any other value is stored in upper case.
            if (porder.CouponCode != null)
                porder.CouponCode = porder.CouponCode.ToUpper();

            // read each recipient items information
            int idx = 0;
            // The project is loaded once, on the first item, and every item in the order refers to
            // it. All items therefore belong to the single projectID posted.
            Project p = null;
            string projAccountId = String.Empty;

            // Version 0 means the caller's own project. A positive value makes SetProjectData load
            // that shared version, and it is also stored on every item as UserProjectSharedPK.
            long yearbookVersion = 0;

            if ( (Request.Params["version"] != null) && (Request.Params["version"] != String.Empty) )
            {
                yearbookVersion = long.Parse(Request.Params["version"]);
            }
            
            // Recipients are read as recipient0, recipient1 and so on until the first missing
            // index. For example, with recipient0 and recipient2 posted, only recipient0 is read.
            while (recipientFound) 
            {
                //Get recipient information
                if (Request.Params["recipient" + idx] == null)
                {
                    recipientFound = false;
                }
                else
                {
                    int itemIdx = 0;
                    bool itemFound = true;
                    while (itemFound)
                    {
                        // Items of a recipient are read the same way, productID{idx}_0,
                        // productID{idx}_1 and so on, stopping at the first gap.
                        if (Request.Params["productID" + BuildRecipientItemKey(idx, itemIdx)] == null)
                        {
                            itemFound = false;
                        }
                        else
                        {
                            // Each item gets a copy of its recipient's shipping address.
                            // SetShipping throws when the recipient label is not a shipping
                            // address of this account.
                            VellevanOrderItem pitem = new VellevanOrderItem();

                            //Set shipping information
                            SetShipping(accountToken.token.accountID, Request.Params["recipient" + idx],
                                pitem);

                            if (p == null)
                            {
                                p = SetProjectData(accountToken, Request.Params["projectID"], 
                                    yearbookVersion, ref projAccountId);
                            }

                            // p.id must parse as a Guid. It is stored as 32 hex digits with no
                            // hyphens, the 'N' format.
                            pitem.ProjectPK = (new Guid(p.id).ToString("N"));
                            pitem.ProjectAccountID = projAccountId;
                            pitem.UserProjectSharedPK = yearbookVersion;
                            pitem.ProjectTitle = p.name;
                            // The page count is read from the project owner's account. For a
                            // shared version that is the sharing user, not the buyer.
                            pitem.PrintedPageCount = DALUserProject.GetTotalProjectPageCount(p, projAccountId);

                            // need to grab the item quantity
                            pitem.OrderQuantity = ushort.Parse(Request.Params["quantity" + BuildRecipientItemKey(idx, itemIdx)]);
                            pitem.ProductPK = Request.Params["productID" + BuildRecipientItemKey(idx, itemIdx)];
                            pitem.ProductStylePK = Request.Params["style" + BuildRecipientItemKey(idx, itemIdx)];
                            // The shipping method is keyed by recipient only
                            // (shippingMethod{idx}), so all items of one recipient share it.
                            pitem.ShippingMethod = Request.Params["shippingMethod" + idx];
                            
                            // Only the exact value '1' turns layflat paper on. A missing value or
                            // any other value leaves it off.
                            pitem.LayflatPaper = (Request.Params["layflatPaper" + BuildRecipientItemKey(idx, itemIdx)] == "1" ? true : false);

                            pitem.PageID = Request.Params["pageID" + BuildRecipientItemKey(idx, itemIdx)];

                            // Called after ProductPK, ProductStylePK and LayflatPaper are filled
                            // in on the item.
                            pitem.SetProductSKUAndDescription();

                            porder.AddOrderItem(pitem);

                            itemIdx += 1;
                        }
                    }
                    idx += 1;
                }
            }

            // minimum validation of the order items...
            if(porder.OrderItems.Count < 1)
            {
                // No order number exists yet, so this log line shows empty brackets.
                Logger.Logger.SystemEventLog.WriteMessage(EventLogSource, "Order checkout: Order <" + orderNumber + "> has no items.", System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);
                throw new System.ArgumentException("Error Validating Order");
            }
            // p is set before the first item is added, so after the check above it is not null and
            // the -1 values are not used.
            int productType = (p == null) ? -1 : p.type;
            int productStyle = (p == null) ? -1 : p.style;

            // ValidateOrder reports problems through orderNumber. Any non-empty value is logged
            // and fails the checkout before anything is saved.
            porder.ValidateOrder(productType, productStyle, ref orderNumber);
            if (orderNumber != String.Empty) {
                Logger.Logger.SystemEventLog.WriteMessage(EventLogSource, "Order checkout: validate order returned " + orderNumber, System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);
                throw new System.ArgumentException("Error Validating Order");
                
            }
            
            DALServerState svrState = new DALServerState();
            // These defaults apply only if GetServerState leaves a value unchanged.
            // shouldProcessPayments later decides which result codes fail the order.
            bool ccTestingMode = true;
            bool shouldProcessPayments = true;
            string primaryGateway = String.Empty;            
            string secondaryGateway = String.Empty;
            
            svrState.GetServerState(ref ccTestingMode, ref shouldProcessPayments, 
                ref primaryGateway, ref secondaryGateway);

            //Set Payment information
            SetPayment(accountToken.token.accountID, int.Parse(Request.Params["paymentID"]), porder, bPayPalPayment);

            // Only the primary gateway is recorded on the order and passed to ProcessPayment.
            porder.PaymentGateway = primaryGateway;

            // The order is saved before the charge is attempted. It therefore has an order number
            // for the reply and alerts even when payment fails.
            porder.SaveOrder(null, false, true);

            // A false return does not stop checkout. It sends a reason-2 alert, and the result
            // code alone decides the reply.
            if(!porder.ProcessPayment(bPayPalPayment, false, primaryGateway, false))
            {
                QueueAlertEmail(porder, 2);
            }

            // if no verisign code or result was found we don't process accordingly
            if ((porder.VerisignResultCode != 0) && (porder.VerisignResultCode != 10) 
                && ShouldOrderFail(shouldProcessPayments, porder.VerisignResultCode))
            {
                // Reached when the code is neither 0 nor 10 and ShouldOrderFail agrees. For
                // example, code 103 fails here when shouldProcessPayments is true; when it is
                // false, 103 passes to the success branch instead.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ORDERPROCESS_INVALID_PAYMENT,
                    "<orderNumber>" + porder.OrderNumber + "</orderNumber>");

                // Codes -1, 103 and 104 also send a reason-1 alert to accounting, as the charge
                // result is unclear.
                if ((porder.VerisignResultCode == -1) || (porder.VerisignResultCode == 103)
                    || (porder.VerisignResultCode == 104))
                {
                    QueueAlertEmail(porder, 1);
                }
            }
            else if (bPayPalPayment && porder.VerisignResultCode == 10)
            {
                // PayPal orders at code 10 get the redirect URL. Email and the renderer job wait
                // until case 15 confirms the payment.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ORDERPROCESS_PAYPAL, BuildPaypalOrderResult(porder));
            }
            else
            {
                // Covers code 0, code 10 without PayPal, and codes let through by ShouldOrderFail.
                // The reply is built before queuing, so a queuing failure does not change it.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, BuildOrderConfirmationXML(porder));
                SetOrderToProcess(porder, accountToken);
            }            
        }

        /// <summary>
        /// Only consulted for codes other than 0 and 10. With processPayments true every such code
        /// fails the order; with false, only 102, 103 and 104 let it through.
        /// </summary>
        private bool ShouldOrderFail(bool processPayments, int verisignResultCode)
        {
            if (processPayments)
                return true; // asked for status to fail order

            switch(verisignResultCode)
            {
                case 102:
                case 103:
                case 104:
                    return false; // ok to go through
                default:
                    return true; // all other errors fail immediately
            }
        }

        /// <summary>
        /// The email and the renderer job are queued independently. A failure in either is only
        /// logged, the other is still attempted, and the caller is never told.
        /// </summary>
        private void SetOrderToProcess(VellevanOrder porder, AccountToken accountToken)
        {
            string derivedOrderStatus;

            try
            {
                QueueEmail(porder, accountToken);
            }
            catch (Exception e)
            {
                Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, e, OrderEventID, MainTaskCategory);
                // no operation, keep processing to try to queue as much as we can even if there is a problem
                // just log ignoring the problem
            }

            // Only result code 0 queues status 'Q'. Any other code, for example 103 let through by
            // ShouldOrderFail, queues 'X'.
            derivedOrderStatus = porder.VerisignResultCode == 0 ? "Q" : "X";
            
            try
            {
                new DALRendererJob().QueueOrderRendererJob(
                    porder.OrderNumber,                
                    derivedOrderStatus);
            }
            catch (Exception e)
            {
                Logger.Logger.SystemEventLog.WriteException(EventLogSource, new System.Diagnostics.StackFrame().GetMethod().Name, e, OrderEventID, MainTaskCategory);
                // no operation, keep processing to try to queue as much as we can even if there is a problem
                // just log ignoring the problem
            }
        }

        /// <summary>
        /// A positive shareVersion loads that shared version of the project and takes the owner
        /// from the share record's UserID. Otherwise the caller's own project is loaded and the
        /// owner is the caller. Any lookup that does not return SUCCESS is logged and throws
        /// ArgumentException.
        /// </summary>
        private Project SetProjectData(AccountToken accountToken, string projectID, 
            long shareVersion, ref string projectAccountID)
        {
            Project p = null;
            DALUserProject userProject = new DALUserProject();
            // rc starts as an error, so a project counts as loaded only when a lookup sets it to
            // SUCCESS.
            ReturnCodes rc = ReturnCodes.INTERNAL_SERVER_ERROR;

            if (shareVersion > 0)
            {
                p = userProject.GetUserProjectSharedXML(shareVersion, projectID, ref rc);
                if (rc == ReturnCodes.SUCCESS)
                {
                    // This second lookup overwrites rc. If it fails, the whole call throws even
                    // though p was already loaded.
                    VellevanX.Core.Objects.UserProjectShared userProjectShared = userProject.GetUserProjectShared(shareVersion, out rc);
                    if (rc == ReturnCodes.SUCCESS)
                    {
                        // The owner id is written as 32 hex digits, the same format as ProjectPK.
                        projectAccountID = userProjectShared.UserID.ToString("N");
                    }
                }
            }
            else
            {
                p = userProject.GetUserProjectXML(accountToken, projectID, ref rc);
                if (rc == ReturnCodes.SUCCESS)
                {
                    projectAccountID = accountToken.token.accountID;
                }
            }

            if (rc != ReturnCodes.SUCCESS)
            {
                Logger.Logger.SystemEventLog.WriteMessage(EventLogSource, "Order checkout: load project <" + projectID + "> returned " + rc.ToString(), System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);                        
                throw new System.ArgumentException("Invalid Project");
            }
            else
            {
                return p;
            }
        }

        /// <summary>
        /// Turns a comma-separated list of pipe-separated pairs into a table. For example 'A|5,B|7'
        /// gives A→5 and B→7, while ',X,C|1|2' keeps nothing. A null input gives an empty table,
        /// and a key that appears twice makes Hashtable.Add throw.
        /// </summary>
        private Hashtable GetGiftCardsUsed(string giftCardsUsed)
        {
            // build used gift cards hashtable for queueing in events
            Hashtable usedGiftCards = new Hashtable();
            if (giftCardsUsed != null)
            {
                string[] cardList = giftCardsUsed.Split(',');
                foreach (string cardEquation in cardList)
                {
                    if (cardEquation != "")
                    {
                        string[] tmpPair = cardEquation.Split('|');
                        if (tmpPair.Length == 2) // skip bad data
                        {
                            usedGiftCards.Add(tmpPair[0], tmpPair[1]);
                        }
                    }
                }
            }

            return usedGiftCards;
        }

        /// <summary>
        /// Fills the HTML confirmation template by plain placeholder replacement and queues it as a
        /// UserEmail of type orderconf. The yearbook flag decides the brand text, header image,
        /// guarantee link, offer text and BCC list.
        /// </summary>
        private void QueueEmail(VellevanOrder porder, AccountToken accountToken)
        {
            StringBuilder resp = new StringBuilder(StringHelper.ReadAllText(Pilot.Access["OrderConfirmationEmailTemplate"]));
            // True when at least one item's SKU counts as a yearbook, so a mixed order uses the
            // yearbook wording.
            bool isYearbook = porder.OrderItemList.Exists(
                delegate(VellevanOrderItem i) 
                {
                    return SKUUtil.IsYearbook(i.VellevanSKU);
                }
            );

            resp.Replace("%CompanyShort%", isYearbook ? "Vellevan Yearbooks" : "Vellevan");
            resp.Replace("%HeaderImg%", isYearbook ? "yb_email_order_confirm_header_0413.jpg" : "Vellevan_order_confirmation.png");
            resp.Replace("%FirstName%", porder.BillToFirstName);
            resp.Replace("%LastName%", porder.BillToLastName);
            // The date and time come from the server clock when the email is queued, not from a
            // stored order time.
            resp.Replace("%OrderDate%", DateTime.Now.ToLongDateString());
            resp.Replace("%OrderTime%", DateTime.Now.ToShortTimeString());
            resp.Replace("%OrderNumber%", porder.OrderNumber);
            resp.Replace("%EmailAddress%", porder.EmailAddress);

            // At checkout, a new token is built from the caller's token with a fresh creation
            // time, encrypted and URL-escaped into %Token%. After PayPal completion the token is
            // null and the placeholder is cleared.
            if (accountToken != null)
            {
                DALAccount dAccount = new DALAccount();

                AccountToken actToken = new AccountToken();
                actToken.token = new AccountTokenToken();
                actToken.token.accountID = accountToken.token.accountID;
                actToken.token.creationTimestamp = DateTime.Now;
                actToken.token.installationID = accountToken.token.installationID;
                actToken.token.ipAddress = accountToken.token.ipAddress;
                actToken.token.password = accountToken.token.password;

                string encryptedToken = Uri.EscapeDataString(dAccount.GetEncryptedToken(actToken));
                resp.Replace("%Token%", encryptedToken);
            }
            else
                resp.Replace("%Token%", string.Empty);
            
            resp.Replace("%OrderHistoryBaseURL%", Pilot.Access["OrderHistoryBaseURL"]);
            resp.Replace("%CancelBaseURL%", Pilot.Access["CancelBaseURL"]);
            resp.Replace("%GuaranteeURL%", isYearbook ? "http://yearbooks.vellevan.example/satisfactionpolicy.php" : "http://www.vellevan.example/satisfaction-guarantee.html");
            resp.Replace("%OfferText%", Pilot.Access[isYearbook ? "OfferEmailTextYB" : "OfferEmailText"]);

            StringBuilder itemList = new StringBuilder();
            StringBuilder tmpItemList = new StringBuilder();
            string tmpItemInfo = String.Empty;

            tmpItemInfo = String.Empty;
            // The header row of the item table. Recipient rows and their nested item tables
            // follow.
            itemList.Append("<TABLE width=\"100%\" style=\"font-family: Arial; font-size: 2; color: #000000\">");
            itemList.Append("<TR bgcolor=\"#d1d5c9\">");
            itemList.Append("<TD align=\"left\" width=\"30%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Recipient</font></TD>");
            itemList.Append("<TD align=\"left\" width=\"37%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Item</font></TD>");
            itemList.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Quantity</font></TD>");
            itemList.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Item Price</font></TD>");
            itemList.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Item Total</font></TD>");
            itemList.Append("</TR>");

            // A new recipient row starts whenever the name-plus-address key differs from the
            // previous item. Items of one recipient therefore show as one block only when they
            // come one after another in this array.
            VellevanOrderItem[] vellevanOrderItems = porder.AggregateOrderItemsByRecipientSKU();

            foreach (VellevanOrderItem pitem in vellevanOrderItems) 
            {
                if (tmpItemInfo != (pitem.ShipToFirstName + " " + pitem.ShipToLastName 
                    + pitem.ShipToAddress1 + pitem.ShipToAddress2))
                {
                    // On a change of recipient, the previous recipient's buffered item rows are
                    // written and its nested table closed. The first item has no previous
                    // recipient, so nothing is flushed.
                    if (tmpItemInfo != String.Empty)
                    {
                        itemList.Append(tmpItemList.ToString());
                        itemList.Append("</TABLE></TD></TR>");
                        tmpItemList = new StringBuilder();
                    }
                    tmpItemInfo = pitem.ShipToFirstName + " " + pitem.ShipToLastName 
                        + pitem.ShipToAddress1 + pitem.ShipToAddress2;
                    itemList.Append("<TR>");
                    itemList.Append("<TD align=\"left\" valign=\"top\" style=\"width: 30%\">");
                    itemList.Append("<font face=\"Arial\" size=\"2\" color=\"#000000\">" + pitem.ShipToFirstName + " " + pitem.ShipToLastName + "</font>");
                    itemList.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + pitem.ShipToAddress1 + " " + pitem.ShipToAddress2 + "</font></p>");
                    itemList.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + pitem.ShipToCity + " " 
                        + pitem.ShipToState + " " + pitem.ShipToZip + "</font></p>");
                    itemList.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + pitem.ShipToCountry + "</font></p>");
                    itemList.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + pitem.ShippingMethod + "</font></p>");
                    itemList.Append("</TD>");
                    itemList.Append("<TD width=\"70%\" valign=\"top\" colspan=\"4\"><TABLE width=\"100%\">");
                }

                // Item rows are buffered in tmpItemList so they end up inside the current
                // recipient's nested table.
                tmpItemList.Append("<TR>");
                tmpItemList.Append("<TD align=\"left\" valign=\"top\" style=\"width: 55%;\"><font face=\"Arial\" size=\"2\" color=\"#000000\">" + pitem.ProjectTitleDisplay + " (" + pitem.ProductDescription + ")</font></TD>");
                tmpItemList.Append("<TD align=\"center\" valign=\"top\" style=\"width: 15%;\"><FONT face=\"arial\" color=\"#000000\" size=\"2\">" + pitem.OrderQuantity.ToString() + "</FONT></TD>");
                // Prices are printed with a '$' and two decimals. For example, 12.5 becomes
                // '$12.50'.
                tmpItemList.Append("<TD align=\"right\" valign=\"top\" style=\"width: 15%;\"><FONT face=\"arial\" color=\"#000000\" size=\"2\">$" + Math.Round(pitem.GetItemPrice(), 2).ToString("F2") +
                    "</FONT></TD>");
                tmpItemList.Append("<TD align=\"right\" valign=\"top\" style=\"height: 15%\"><FONT face=\"arial\" color=\"#000000\" size=\"2\">$" + Math.Round(pitem.ItemTotal, 2).ToString("F2")
                    + "</FONT></TD>");
                tmpItemList.Append("</TR>");
            }

            // The last recipient's items are flushed after the loop, since no change of recipient
            // follows them.
            itemList.Append(tmpItemList.ToString());
            itemList.Append("</TABLE></TD></TR>");
            itemList.Append("</TABLE>");

            resp.Replace("%LineItems%", itemList.ToString());

            resp.Replace("%OrderSubTotal%", porder.GetSubTotal().ToString("0.00"));
            resp.Replace("%ShippingTotal%", porder.ShippingTotal.ToString("0.00"));
            // The tax figure adds the international surcharge, matching the 'Tax/Intl.charges'
            // label set below.
            resp.Replace("%TaxTotal%", (porder.TaxesTotal + porder.InternationalSurchargeTotal).ToString("0.00"));
            resp.Replace("%DiscountLabel%", "Discounts");
            resp.Replace("%TaxLabel%", "Tax/Intl.charges");

            resp.Replace("%CouponDiscount%", porder.CouponDiscount.ToString("0.00"));
            resp.Replace("%PicabucksAmount%", porder.PicabucksAmount.ToString("0.00"));
            resp.Replace("%GiftCardAmount%", porder.GiftCardAmount.ToString("0.00"));

            resp.Replace("%OrderTotal%", porder.OrderTotal.ToString("0.00"));

            resp.Replace("%Company%", isYearbook ? "Vellevan Yearbooks" : "Vellevan Corporation"); 

            Account acct = new Account();
            acct.GetAccountByID(porder.AccountID.ToString("N"));
            // The sender address depends on the account's brand. GetPilotKey gives the name of the
            // setting that Pilot.Access then reads.
            string supportEmailParamName = acct.GetPilotKey("supportEmail", acct.brandID);

            UserEmail email = new UserEmail();
            
            email.accountID = porder.AccountID;
            email.bodyText = resp.ToString();
            email.creationTimestamp = System.DateTime.Now;
            email.fromAddress = Pilot.Access[supportEmailParamName];
            email.htmlBody = true;
            email.subject = Pilot.Access["OrderConfirmationEmailSubject"];
            email.toAddresses = porder.EmailAddress;
            
            string dealerName, salesRep;
            porder.GetDealerInfoByOrderNumber( out dealerName, out salesRep);
            
            // The default yearbook BCC, replaced below for orders of brand YearbooksCspBrandID.
            string ybDealerPerson = Pilot.Access["YearbookBCCEmail"];

            if(porder.BrandID.HasValue)
            {
                if (porder.BrandID.Value == YearbooksCspBrandID)
                {
                    ybDealerPerson = Pilot.Access["CSPConfirmationsEmail"];
                }
            }

            // Yearbook orders are BCC'd to the chosen yearbook address plus SalesDirectorEmail,
            // joined with ';'. Other orders use BCCEmail.
            email.bccAddresses = isYearbook ? string.Join(";", ybDealerPerson, Pilot.Access["SalesDirectorEmail"]) : Pilot.Access["BCCEmail"];

            email.emailType = "orderconf";
            email.QueueEmail(null, null);
        }
        /// <summary>
        /// Sends a plain-text alert to the accounting address at once over SMTP, rather than
        /// queuing it. Reasons 1 and 2 choose the opening text; any other reason prints its number.
        /// </summary>
        private void QueueAlertEmail(VellevanOrder porder, int reason)
        {
            StringBuilder msgData = new StringBuilder();

            switch (reason)
            {
                case 1:
                    msgData.Append("PayPal result code 103/104 (error reading response from host or processor timeout) received or exception encountered for order ");
                    break;
                case 2:
                    msgData.Append("Failed updating Payment result / gift cards balance ");
                    break;
                default:
                    msgData.Append("Unknown reason:  " + reason.ToString() + " or exception encountered for order ");
                    break;
            }
            
            msgData.Append(porder.OrderNumber);
            msgData.Append(" submitted by user ");
            msgData.Append(porder.EmailAddress);
            msgData.Append(". The user may or may not have been charged.");

            // The message and client are disposed after sending. A failed Send throws into
            // ProcessOrder, so case 11 answers INTERNAL_SERVER_ERROR for an order that is already
            // saved.
            using (System.Net.Mail.MailMessage m = new System.Net.Mail.MailMessage(Pilot.Access["BugSubmitEmail"],
                Pilot.Access["AccountingEmail"], "Notification: Possible Duplicate Charge",
                msgData.ToString()))
            using (System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(Pilot.Access["SMTPMachineName"]))
                smtp.Send(m);
        }
        
        /// <summary>
        /// Reply for a PayPal checkout: the order number plus the redirect URL. The URL is wrapped
        /// in CDATA so characters such as '&amp;' do not need escaping.
        /// </summary>
        private string BuildPaypalOrderResult(VellevanOrder porder)
        {
            StringBuilder response = new StringBuilder();

            response.Append("<Order>");
            response.Append("<orderNumber>" + porder.OrderNumber + "</orderNumber>");
            response.Append("<paypalURL><![CDATA[" + porder.PayPalURL + "]]></paypalURL>");
            response.Append("</Order>");

            return response.ToString();
        }

        /// <summary>
        /// Builds the confirmation XML: the card summary, the billing address, recipients with
        /// their items, and the order totals. Only the item description and title go through
        /// XMLEncode; every other value is inserted as it is.
        /// </summary>
        private string BuildOrderConfirmationXML(VellevanOrder porder)
        {
            StringBuilder response = new StringBuilder();
            response.Append("<Order>");
            response.Append("<orderNumber>" + porder.OrderNumber + "</orderNumber>");

            // Masked numbers longer than 10 characters are treated as card labels; a
            // 'xxxx-xxxx-xxxx-1234' label has 19. 'Paypal' (6) and 'N/A' (3) give empty card
            // elements.
            if (porder.CCMaskedNumber.Length > 10)
            {
                response.Append("<ccNumber>" + porder.CCMaskedNumber + "</ccNumber>");
                response.Append("<ccYear>" + porder.CCExpYear.ToString() + "</ccYear>");
                response.Append("<ccMonth>" + porder.CCExpMonth.ToString() + "</ccMonth>");
            }
            else
            {
                response.Append("<ccNumber></ccNumber>");
                response.Append("<ccYear></ccYear>");
                response.Append("<ccMonth></ccMonth>");
            }
            
            response.Append("<billFName>" + porder.BillToFirstName + "</billFName>");
            response.Append("<billLName>" + porder.BillToLastName + "</billLName>");
            response.Append("<billAddr1>" + porder.BillToAddress1 + "</billAddr1>");
            response.Append("<billAddr2>" + porder.BillToAddress2 + "</billAddr2>");
            response.Append("<billCity>" + porder.BillToCity + "</billCity>");
            response.Append("<billState>" + porder.BillToState + "</billState>");
            response.Append("<billZip>" + porder.BillToZip + "</billZip>");
            response.Append("<billCountry>" + porder.BillToCountry + "</billCountry>");
            response.Append("<Recipients>");

            VellevanOrderItem[] vellevanOrderItems = porder.AggregateOrderItemsByRecipientSKU();
            string tmpItemInfo = String.Empty;

            foreach (VellevanOrderItem pitem in vellevanOrderItems)
            {
                // Recipients are grouped the same way as in QueueEmail: a new Recipient element
                // starts when the name-plus-address key changes between consecutive items.
                if (tmpItemInfo != (pitem.ShipToFirstName + " " + pitem.ShipToLastName 
                    + pitem.ShipToAddress1 + pitem.ShipToAddress2))
                {
                    if (tmpItemInfo != String.Empty)
                    {
                        response.Append("</Items></Recipient>");
                    }
                    tmpItemInfo = pitem.ShipToFirstName + " " + pitem.ShipToLastName 
                        + pitem.ShipToAddress1 + pitem.ShipToAddress2;

                    response.Append("<Recipient><id>" + pitem.ShipToFirstName + " " + pitem.ShipToLastName + "</id><address1>" + pitem.ShipToAddress1 + "</address1>");
                    response.Append("<address2>" + pitem.ShipToAddress2 + "</address2>");
                    response.Append("<city>" + pitem.ShipToCity + "</city>");
                    response.Append("<state>" + pitem.ShipToState + "</state>");
                    response.Append("<zip>" + pitem.ShipToZip + "</zip>");
                    response.Append("<country>" + pitem.ShipToCountry + "</country>");
                    response.Append("<Items>");
                }

                response.Append("<Item><itemQuantity>" + pitem.OrderQuantity.ToString() + "</itemQuantity>");
                response.Append("<itemSKU>" + pitem.VellevanSKU + "</itemSKU>");
                // Amounts are rounded to two places and printed with default formatting, so 12.50
                // appears as '12.5', unlike the fixed two decimals in the email.
                response.Append("<itemBasePrice>" + Math.Round(pitem.BasePrice, 2).ToString() + "</itemBasePrice>");
                response.Append("<itemShipping>" + Math.Round(pitem.ItemShipping, 2).ToString() + "</itemShipping>");
                response.Append("<itemTax>" + Math.Round(pitem.ItemTax + pitem.ItemInternationalSurcharge, 2).ToString() + "</itemTax>");
                response.Append("<itemTotal>" + Math.Round(pitem.ItemTotal, 2).ToString() + "</itemTotal>");
                response.Append("<itemDescription>" + XMLEncode.EncodeNonAllowedXMLChars(pitem.ProductDescription) + "</itemDescription>");
                response.Append("<itemTitle>" + XMLEncode.EncodeNonAllowedXMLChars(pitem.ProjectTitle) + "</itemTitle>");
                response.Append("</Item>");
            }

            // Closes the last Recipient, which the loop leaves open.
            response.Append("</Items></Recipient>");

            response.Append("</Recipients>");
            response.Append("<orderSubTotal>" + Math.Round(porder.GetSubTotal(), 2).ToString() + "</orderSubTotal>");
            response.Append("<orderTotal>" + Math.Round(porder.OrderTotal, 2).ToString() + "</orderTotal>");
            response.Append("<orderShipping>" + Math.Round(porder.ShippingTotal, 2).ToString() + "</orderShipping>");
            // As in the email, the tax figure includes the international surcharge.
            response.Append("<orderTax>" + Math.Round(porder.TaxesTotal + porder.InternationalSurchargeTotal, 2).ToString() + "</orderTax>");
            response.Append("<orderDiscount>" + Math.Round(porder.CouponDiscount, 2).ToString() + "</orderDiscount>");
            response.Append("<orderGiftCard>" + Math.Round(porder.GiftCardAmount, 2).ToString() + "</orderGiftCard>");
            response.Append("<orderPicabucks>" + Math.Round(porder.PicabucksAmount, 2).ToString() + "</orderPicabucks>");
            response.Append("<orderUsedIDD>" + porder.UsedIDD.ToString() + "</orderUsedIDD>");
            response.Append("<orderUsedEDD>" + porder.UsedEDD.ToString() + "</orderUsedEDD>");

            response.Append("</Order>");
            return response.ToString();
        }

        /// <summary>
        /// Copies a billing address of the account onto the order. An id for which GetAddressByID
        /// returns false is logged and throws ArgumentException, which fails the checkout before
        /// anything is saved.
        /// </summary>
        private void SetBilling(string accountID, int id, VellevanOrder porder)
        {
            AccountAddress addressData = new AccountAddress();
            if (!addressData.GetAddressByID(accountID, id, AccountAddress.AddressType.BILLING))
            {
                Logger.Logger.SystemEventLog.WriteMessage(new System.Diagnostics.StackFrame().GetMethod().Name, 
                    "Couldn't read billing id <" + id.ToString() + "> for account <" + accountID + ">",
                    System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);                        
                throw new System.ArgumentException("Invalid billingID");            
            }

            porder.BillToAddress1 = addressData.Address;
            porder.BillToAddress2 = addressData.Address2; 
            porder.BillToCity = addressData.City;
            porder.BillToState = addressData.State;
            porder.BillToZip = addressData.ZipCode;
            porder.BillToCountry = addressData.CountryISOCode;
            
            porder.BillToFirstName = addressData.FirstName;
            porder.BillToLastName = addressData.LastName;
            porder.BillToPhone = addressData.Phone;
        }

        /// <summary>
        /// Fills the order's card fields. Unlike billing and shipping, an unknown payment id does
        /// not throw: it logs a warning, stores 'N/A' with month and year 0, and checkout goes on
        /// to the charge.
        /// </summary>
        private void SetPayment(string accountID, int id, VellevanOrder porder, bool paypalPayment)
        {
            if (!paypalPayment)
            {
                AccountPayment paymentData = new AccountPayment();
                if (!paymentData.GetAccountPayment(accountID, id))
                {
                    Logger.Logger.SystemEventLog.WriteMessage(new System.Diagnostics.StackFrame().GetMethod().Name, 
                        "Couldn't read payment id <" + id.ToString() + "> for account <" + accountID + ">",
                        System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);                        
                    porder.CCExpMonth = 0;
                    porder.CCExpYear = 0;
                    porder.CCNumber = "N/A";
                    porder.CCMaskedNumber = "N/A";
                }
                else
                {
                    porder.CCExpMonth = paymentData.ExpiresMonth;
                    porder.CCExpYear = paymentData.ExpiresYear;
                    // The stored number is decrypted onto the order for the charge. CCMaskedNumber
                    // keeps the label that BuildOrderConfirmationXML shows.
                    porder.CCNumber = VellevanEncryptionModule.processField("VellevanX.Payment", "CreditCard", paymentData.CreditCardNumber, VellevanEncryptionModule.Operations.decrypt);
                    porder.CCMaskedNumber = paymentData.CreditCardLabel;
                }
            }
            else
            {
                // PayPal orders carry 'Paypal' in both number fields. Its length of 6 makes
                // BuildOrderConfirmationXML send empty card elements.
                porder.CCExpMonth = 0;
                porder.CCExpYear = 0;
                porder.CCNumber = "Paypal";
                porder.CCMaskedNumber = "Paypal";
            }
        }

        /// <summary>
        /// Copies a shipping address of the account onto an item. The label must parse as an int,
        /// and one that is not found is logged and throws ArgumentException.
        /// </summary>
        private void SetShipping(string accountID, string label, VellevanOrderItem pitem)
        {
            AccountAddress addressData = new AccountAddress();
            if (!addressData.GetAddressByID(accountID, int.Parse(label), AccountAddress.AddressType.SHIPPING))
            {
                Logger.Logger.SystemEventLog.WriteMessage(new System.Diagnostics.StackFrame().GetMethod().Name, 
                    "Couldn't read shipping label <" + label + "> for account <" + accountID + ">",
                    System.Diagnostics.EventLogEntryType.Warning, OrderEventID, MainTaskCategory);                        
                throw new System.ArgumentException("Invalid shippingID");            
            }
            
            pitem.ShipToAddress1 = addressData.Address;
            pitem.ShipToAddress2 = addressData.Address2;
            pitem.ShipToCity = addressData.City;
            pitem.ShipToState = addressData.State;
            pitem.ShipToZip = addressData.ZipCode;
            pitem.ShipToCountry = addressData.CountryISOCode;
            pitem.ShipToFirstName = addressData.FirstName;
            pitem.ShipToLastName = addressData.LastName;
            pitem.ShipToPhone = addressData.Phone;
        }
        
        /// <summary>
        /// Validates the zip code and phone for the country, then strips characters, binds the
        /// address to the token's account and saves it. Returns false with error XML when
        /// validation or the save fails. Exceptions are logged and rethrown to the catch in
        /// Page_Load.
        /// </summary>
        private bool AddUpdateAccountAddress(AccountToken accountTokenUnEncrypted, AccountAddress address, bool bCreate, int editingMode, ref string resultXML)
        {
            try
            {
                string tmpCtrl;
                string tmpErrList = String.Empty;

                // Data Validation

                tmpCtrl = AddressValidators.ZipCodeValidator(address.CountryISOCode, address.ZipCode);
                // The validators return null when a value passes. Otherwise their messages are
                // concatenated into a single ErrorDescription, so a bad zip and a bad phone are
                // reported together.
                if (tmpCtrl != null)
                    tmpErrList = tmpErrList + tmpCtrl;

                tmpCtrl = AddressValidators.PhoneFaxValidator(address.CountryISOCode, address.Phone);
                if (tmpCtrl != null)
                    tmpErrList = tmpErrList + tmpCtrl;

                if (tmpErrList != String.Empty)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR, "<ErrorDescription>" + tmpErrList + "</ErrorDescription>");
                    return false;
                }

                // The account always comes from the token, so an address can only be saved under
                // the caller's own account.
                address.accountID = accountTokenUnEncrypted.token.accountID;
                address.Title = AddressValidators.RemoveBad(address.Title);
                address.FirstName = AddressValidators.RemoveBad(address.FirstName);
                address.LastName = AddressValidators.RemoveBad(address.LastName);
                address.Address = AddressValidators.RemoveBad(address.Address);
                address.Address2 = AddressValidators.RemoveBad(address.Address2);
                address.City = AddressValidators.RemoveBad(address.City);
                address.State = AddressValidators.RemoveBad(address.State);
                // The zip code is cleaned with the phone cleaner, not RemoveBad. CountryISOCode is
                // not cleaned at all.
                address.ZipCode = AddressValidators.RemoveBadPhone(address.ZipCode);
                address.Phone = AddressValidators.RemoveBadPhone(address.Phone);
                
                if(!address.SaveAccountAddress(bCreate, editingMode))
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR, "<ErrorDescription>Error Adding Record</ErrorDescription>");
                    return false; 
                }
              
                // Reports address.ID as the labelID together with the IsPOBox flag as '1' or '0'.
                // Case 4 may later replace this reply with the payment result.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, "<labelID>" + address.ID.ToString() + "</labelID>" +
                    "<isPOBox>" + (address.IsPOBox ? "1" : "0") + "</isPOBox>");
                return true;        
            }
            catch(Exception ex)
            {
                // ThreadAbortException, which Response.End raises in ASP.NET, is not logged. Any
                // other exception is logged here and rethrown with its original stack.
                if(ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    Logger.Logger.SystemEventLog.WriteException(EventLogSource,
                        new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                }
                throw;
            }
        }
        /// <summary>
        /// Saves the option through SavePaymentMethod. It writes error XML on a false return or
        /// SUCCESS with the option's id, and logs and rethrows exceptions the same way as
        /// AddUpdateAccountAddress.
        /// </summary>
        private void AddUpdatePaymentOption(AccountToken accountTokenUnEncrypted, AccountPayment paymentOption, bool bCreate, ref string resultXML)
        {
            try
            {
                if(!paymentOption.SavePaymentMethod(bCreate))
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INTERNAL_SERVER_ERROR, "<ErrorDescription>Error Adding Record</ErrorDescription>");
                    return;
                }

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, "<id>" + paymentOption.ID.ToString() + "</id>");
                return;
            }
            catch(Exception ex)
            {
                if(ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    Logger.Logger.SystemEventLog.WriteException(EventLogSource,
                        new System.Diagnostics.StackFrame().GetMethod().Name, ex, OrderEventID, MainTaskCategory);
                }
                throw;
            }
        }
	}
}
