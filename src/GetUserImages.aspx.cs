/*
 * Returns the images of one user project as XML, serialized from the List<TotalImage> that
 * DALUserProject provides. A request passes only when projectID and userID are GUIDs, the token
 * checks out, and the token's account id equals userID, so a caller can read images only for its
 * own user id. Every failure returns a FAIL ServiceResult.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Xml;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Collections.Generic;

using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.VO;
using VellevanX.Core.DataAccessServices;

public partial class GetUserImages : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string projectID = Request["projectID"];
        string userID = Request["userID"];

        // Default body; each branch below replaces it.
        string resultingXML = "<ServiceResult><Result>" + ReturnCodes.FAIL.ToString() + "</Result></ServiceResult>";
        Guid projectGuid, userGuid;
        AccountToken accountToken;
        string tokenResult;

        // The && order matters: both GUIDs are parsed before the token check, and accountToken is
        // read only after CheckToken returns OK.
        if (Guid.TryParse(projectID, out projectGuid) && Guid.TryParse(userID, out userGuid) &&
            TokenHelper.CheckToken(Request["token"], Guid.Empty, out accountToken, out tokenResult) == ReturnCodes.OK && new Guid(accountToken.token.accountID) == userGuid)
        {
            DALUserProject dalUserProject = new DALUserProject();

            List<TotalImage> list = dalUserProject.GetUserProjectImages(projectGuid, userGuid);

            if (list == null)
            {
                resultingXML = "<ServiceResult><Result>" + ReturnCodes.FAIL.ToString() + "</Result><Message>Bad or missing inputs</Message></ServiceResult>";
            }
            else
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<TotalImage>));
                MemoryStream memoryStream = new MemoryStream();
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Namespaces = true;

                serializer.Serialize(xmlTextWriter, list);
                xmlTextWriter.Close();
                memoryStream.Close();

                // GetBuffer returns the whole backing array, which can be longer than the data
                // written, and the unused tail decodes to '\0' characters. Cutting before the
                // first '<' drops the UTF-8 byte order mark the writer emits, and cutting after
                // the last '>' drops that tail.
                string serializedXml = Encoding.UTF8.GetString(memoryStream.GetBuffer());
                serializedXml = serializedXml.Substring(serializedXml.IndexOf('<'));
                resultingXML = serializedXml.Substring(0, (serializedXml.LastIndexOf('>') + 1));
            }
        }
        else
        {
            resultingXML = "<ServiceResult><Result>" + ReturnCodes.FAIL.ToString() + "</Result><Message>Bad or missing inputs</Message></ServiceResult>";
        }
        Response.Clear();
        Response.ContentType = "text/xml";

        Response.Write(resultingXML);
        Response.End();
    }
}
