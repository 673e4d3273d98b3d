/*
 * Logs a client in through DALAccount.AccountLogin and returns the result, either as XML or, when
 * cookies=true, as a JSONP call that also sets the app cookies. Only requests that are not
 * postbacks are handled; a postback gets an empty body.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Objects;
using Core.Helpers;

public partial class LoginAccount : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            String pInstallationID = Request["installationID"];
            String pEmailAddress = Request["email"];
            String pPassword = Request["password"];
            String pToken = Request["token"];
            String remoteHost = Request.UserHostAddress;
            // A missing clientChallenge becomes an empty string before it is passed on.
            String clientChallenge = Request["clientChallenge"] != null ? Request["clientChallenge"] : String.Empty;
            bool cookies = Request["cookies"] == "true";
            // Both the checkbox value on and the literal true turn persistence on; any other
            // value, or no value, gives false.
            bool persist = Request["persist"] == "on" || Request["persist"] == "true" ? true : false;
            
            int? brandID = null;
            if (!String.IsNullOrEmpty(Request["brandID"]))
            {
                // int.Parse throws on a non-numeric brandID; this happens outside the try block,
                // so it does not become an UnknownError reply.
                brandID = int.Parse(Request["brandID"]);
            }

            
            String result = "";
            Account account = null;
            String tokenXML = null;
            
            try
            {
                var installationID = new Guid(pInstallationID);
                DALAccount dalAccount = new DALAccount();
                // AccountLogin fills result with the XML reply and, on success, fills account and
                // tokenXML. A malformed installationID throws in the Guid constructor and yields
                // UnknownError.
                dalAccount.AccountLogin(pEmailAddress, pPassword, installationID, remoteHost, pToken, clientChallenge, brandID, out result, out account, out tokenXML, persist);
            }
            catch (Exception exp)
            {
                result = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError);
                VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exp, (int)VellevanX.Core.Logger.LogEvents.EXECUTION_EVENT, 0);
            }

            Response.Clear();
            if (cookies == true)
            {
                String callback = Request["callback"];
                // The callback name is echoed into the script, so only dotted JavaScript
                // identifiers are accepted; anything else gets status 400 and no body.
                if (!IsValidCallbackName(callback))
                {
                    Response.StatusCode = 400;
                    Response.End();
                    return;
                }

                // Cookies are set only when the login produced an account, but the result is
                // returned either way.
                if (account != null)
                    AppCookieManager.SetAppCookies(tokenXML, account.FirstName, account.LastName, account.EmailAddress, persist);
                
                Response.ContentType = "application/javascript";
                Response.Headers["X-Content-Type-Options"] = "nosniff";
                Response.Write(callback);
                Response.Write("(");
                // The XML result is converted to JSON with its root element omitted, which is what
                // the final true selects, and is then written as callback(json);.
                String json = JsonConvert.SerializeXNode(XElement.Parse(result), Formatting.None, true);
                Response.Write(json);
                Response.Write(");");
                Response.End();
            }
            else
            {
                Response.ContentType = "text/xml";
                Response.Cache.SetLastModified(DateTime.Now);
                Response.Write(result);
                Response.End();
            }
        }
        else
        {
            Response.Clear();
            Response.End();
        }
    }

    /// <summary>
    /// Example: app.onLogin and $cb1 pass; 1cb, a-b and an empty or null name fail.
    /// </summary>
    private static bool IsValidCallbackName(string callback)
    {
        return !String.IsNullOrEmpty(callback)
            && Regex.IsMatch(callback, @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$");
    }

    /// <summary>
    /// Example: id 7 and lang en give products_7_en_timestamp.
    /// </summary>
    private string GetProductTimestampKey(string id, string lang)
    {
        return GetProductKey(id, lang) + "_timestamp";
    }
    private string GetProductKey(string id, string lang)
    {
        return "products_" + id + "_" + lang;
    }
}
