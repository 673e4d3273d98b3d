/*
 * Looks up a user image by email address and image ID and returns its file path inside a
 * result-code XML.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;
using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.Objects;

namespace ServerImport
{
	/// <summary>
	/// Summary description for GetUserImageByEmailAndID.
	/// </summary>
	public class GetUserImageByEmailAndID : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;
	
		protected void Page_Load(object sender, System.EventArgs e)
		{
            Response.ContentType = "text/xml";

            // Every branch below replaces this initial value.
            string output = "<ServiceResult><Result>" + ReturnCodes.ReturnCodeUnknown.ToString() + "</Result></ServiceResult>";

            string email = Request["email"];
            string imageID = Request["imageID"];
            // Both parameters must be present; empty strings still pass this check.
            if (email != null && imageID != null)
			{
                UserImage userImage = new UserImage();

                // imageID is passed as the second argument of the lookup, which on success also
                // fills FilePath.
                if (userImage.GetUserImageByEmailAddressAndClientID(email, imageID))
                {
                    string fileURL = userImage.FilePath;

                    // SecurityElement.Escape turns XML-special characters in the path into
                    // entities so the reply stays well-formed.
                    output = "<ServiceResult><Result>0</Result><Path>" + System.Security.SecurityElement.Escape(fileURL) + "</Path></ServiceResult>";
                }
                else
                {
                    // A failed lookup answers with result -1000 rather than a ReturnCodes value.
                    output = "<ServiceResult><Result>-1000</Result></ServiceResult>";
                }
            }
			else
			{
				output = "<ServiceResult><Result>" + ReturnCodes.ReturnCodeUnknown.ToString() + "</Result><Message>Missing required inputs</Message></ServiceResult>";
			}
			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Write(output);
			Response.End();
		}
	}
}
