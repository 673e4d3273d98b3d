/*
 * Static helpers for address and card input. They include field validators that return an error
 * message, a guess at the card issuer from the number's length and prefix, character stripping,
 * and the test for the unrestricted-state marker used by the address page.
 */
using System;
using System.Text.RegularExpressions;
namespace Server.Web
{
	/// <summary>
	/// Summary description for AddressValidators.
	/// </summary>
    public class AddressValidators
    {
        #region	Constructor

        public AddressValidators()
        {
        }
        #endregion

        #region Validators

        //PhoneFaxValidator
        public static string PhoneFaxValidator(string countryCode, string fieldValue)
        {
            // Each of these field validators returns an empty string for any input.
            return "";
        }//end of PhoneFaxValidator

        //ZipCodeValidator
        public static string ZipCodeValidator(string countryCode, string fieldValue)
        {
            return "";
        }//end of ZipCodeValidator

        //FirstNameValidator
        public static string FirstNameValidator(string fieldValue)
        {
            return "";
        }//end of FirstNameValidator

        //LastNameValidator
        public static string LastNameValidator(string fieldValue)
        {
            return "";
        }//end of LastNameValidator

        //AddressValidator
        public static string AddressValidator(string fieldValue)
        {
            return "";
        }//end of AddressValidator

        //CityValidator
        public static string CityValidator(string fieldValue)
        {
            return "";
        }//end of CityValidator

        //CIDValidator
        public static string CIDValidator(string fieldValue)
        {
            return "";
        }//end of CIDValidator

        //ShippingLabelValidator
        public static string ShippingLabelValidator(string fieldValue)
        {
            return "";
        }

        /// <summary>
        /// Returns an issuer code from the number's length and leading digits, and the first
        /// matching test wins. A 16-digit number starting with 4, or any 13-digit number, gives 0.
        /// A 16-digit number starting with 51, or one starting with 52 to 55 at any length, gives
        /// 1. A 15-digit number starting with 34, or one starting with 37 at any length, gives 3. A
        /// 16-digit number starting with 6011 gives 2, and anything else gives 0. Null, empty or
        /// one-character input throws from Substring.
        /// </summary>
        public static string GetCreditCardIssuer(string cc)
        {
            if ((cc.Substring(0, 1) == "4" && cc.Length == 16) || cc.Length == 13)
            {
                return "0";
            }
            if ((cc.Length == 16 && cc.Substring(0, 2) == "51") || (cc.Substring(0, 2) == "52" ||
                cc.Substring(0, 2) == "53" || cc.Substring(0, 2) == "54" || cc.Substring(0, 2) == "55"))
            {
                return "1";
            }
            if ((cc.Length == 15 && cc.Substring(0, 2) == "34") || (cc.Substring(0, 2) == "37"))
            {
                return "3";
            }
            if (cc.Length == 16 && cc.Substring(0, 4) == "6011")
            {
                return "2";
            }
            return "0";
        }

        //CreditCardValidator
        public static string CreditCardValidator(string fieldValue, string type)
        {
            // Only the card type is checked: types 0 to 3, the codes GetCreditCardIssuer produces,
            // return null, and anything else returns a message.
            string errorMessage = null;
            if (type == null || (type != "0" && type != "1" && type != "2" && type != "3"))
            {
                errorMessage = "Invalid Card Type";
            }
            return errorMessage;
        }
        #endregion


        #region helpers

        public static string RemoveBad(string strTemp)
        {
            // Strips angle brackets, double and single quotes, percent, semicolon, parentheses,
            // ampersand and plus; null passes through as null.
            Regex r = new Regex("\\<|\\>|\\\"|\\'|\\%|\\;|\\)|\\(|\\&|\\+");

            if (strTemp != null)
            {
                strTemp = r.Replace(strTemp, "");
            }
            return strTemp;
        }

        public static string RemoveBadPhone(string strTemp)
        {
            // Strips the same characters as RemoveBad except parentheses and plus signs, which are
            // kept.
            Regex r = new Regex("\\<|\\>|\\\"|\\'|\\%|\\;|\\&" + "|");
            strTemp = r.Replace(strTemp, "");
            return strTemp;
        }
        #endregion
        #region checking values

        /// <summary>
        /// True when the first state entry is the * marker; the address page then uses free-text
        /// state entry.
        /// </summary>
        public static bool StatesNotValidated(string firstState)
        {
            return (firstState == "*");
        }
        #endregion
    }
}
