/*
 * Gives every service outcome a number, with several spellings sharing one number, and wraps that
 * number plus optional content into the XML or JSON envelope that the services return. Only the
 * number reaches the client in these envelopes, so aliases can't be told apart there.
 */
using System.Text;

namespace VellevanX.Core
{
    /// <summary>
    /// Result codes of the services. Spellings that mean the same share a value. Some pages write a name to the
    /// client with ToString(), which gives one name of a value: the order below makes it SUCCESS for success.
    /// </summary>
    public enum ReturnCodes
    {
        /// <summary>
        /// No name carries the value 1, so a 1 cast to ReturnCodes prints as "1".
        /// </summary>
        OK = 0, Success = 0, ReturnCodeSuccess = 0, SUCCESS = 0, _SUCCESS = 0,
        Failed = 2, Fail = 2, FAIL = 2,
        UnknownError = 3, UNKNOWN_ERROR = 3, Unknown = 3, GeneralError = 3, ErrorInternal = 3, INTERNAL_SERVER_ERROR = 3, _UNDEFINED_VALUE = 3,
        /// <summary>
        /// Not an alias of the value-3 names: clients receive 4, not 3.
        /// </summary>
        UNDEFINED_ERROR = 4,
        /// <summary>
        /// Distinct from Unknown and UNKNOWN_ERROR, which are 3.
        /// </summary>
        ReturnCodeUnknown = 5,
        InvalidToken = 6, INVALID_TOKEN = 6, ReturnCodeInvalidToken = 6, InvalidAccountToken = 6, INVALID_CUSTOMER_TOKEN = 6, INVALID_SECURITY_TOKEN = 6,
        InvalidFileUpload = 7,
        InvalidPostFormat = 8, BadPostFormat = 8, ReturnCodeInvalidPostFormat = 8, InvalidRequestFormat = 8, REQUEST_PARAMS_WRONG_FORMAT = 8,
        ParametersInvalid = 9, InvalidParameters = 9,
        USER_NOT_LOGGED_ON = 10, ErrorLogin = 10, AuthenticationFailed = 10,
        InvalidImageURL = 11,
        InvalidFileType = 12, INVALID_FILE_TYPE = 12,
        IMAGE_PROCESSING_FAILED = 13,
        RequestFilenameInvalid = 14,
        ProjectClientIDInvalid = 15, ReturnCodeBadRequestClientID = 15,
        CLIENT_ID_DOES_NOT_EXIST = 16,
        ORDERPROCESS_INVALID_PAYMENT = 17,
        ORDERPROCESS_PAYPAL = 18,
        NO_EDIT_ON_PROJECT = 19,
        Locked = 20, PROJECT_ALREADY_CHECKEDOUT_TO_ANOTHER = 20,
        HttpStatus400BadRequestAltCode = 21,
        FileHashMismatch = 22, FileHashMatchError = 22, INVALID_HASH_VALUE = 22,
        XMLFileMissing = 23, ErrorWhileUploadingXml = 24,
        UnsupportedProductID = 25,
        SupportImageNotFound = 26, ImageNotFound = 27, ImageOutdated = 28,
        /// <summary>
        /// LackPermissionRequired shares 29 with the special-ops names, so a client can't tell a
        /// permission failure from a special-ops error by its code.
        /// </summary>
        SpecialOpsError = 29, INVALID_SPECIALOPS = 29, LackPermissionRequired = 29,
        ReturnCodeProjectNumberMissing = 30,
        ReturnCodeMD5ValidationFailure = 31,
        ReturnCodeInstallationIDMissing = 32, INSTALLATION_NOT_VALID = 33,
        ProjectNotFound = 34,
        INVALID_ORDER_NUMBER = 35,
        CaptionNotFound = 36,
        BadCollaborationRequestXML = 37,
        FILE_EMPTY = 38
    }

    /// <summary>Builds the result document every service answers.</summary>
    public static class ReturnCodesHelper
    {
        public static string BuildResultXML(ReturnCodes code)
        {
            return BuildResultXML(code, null);
        }

        public static string BuildResultXML(ReturnCodes code, string content)
        {
            // content goes in unescaped, so it must already be well-formed XML, and null adds
            // nothing. InvalidToken with no content gives
            // <ServiceResult><Result>6</Result></ServiceResult>.
            return "<ServiceResult><Result>" + (int)code + "</Result>" + content + "</ServiceResult>";
        }

        public static string BuildResultJSON(ReturnCodes code)
        {
            return BuildResultJSON(code, null);
        }

        /// <summary>content: a JSON value (object, array, string...) or null.</summary>
        public static string BuildResultJSON(ReturnCodes code, string content)
        {
            StringBuilder json = new StringBuilder("{\"Result\":").Append((int)code);
            // An empty string is treated like null and leaves out the Content member. Anything
            // else is pasted in verbatim, so it must already be valid JSON. Code 8 with content
            // "\"x\"" gives {"Result":8,"Content":"x"}.
            if (!string.IsNullOrEmpty(content))
            {
                json.Append(",\"Content\":").Append(content);
            }
            return json.Append('}').ToString();
        }
    }
}
