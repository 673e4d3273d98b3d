/*
 * Returns the renderer job for a given client and user as XML. Both clientID and userID must parse
 * as GUIDs; otherwise a result-code XML with a message is returned.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.Objects;
using VellevanX.Core.Schemas.RendererJob;
using VellevanX.Core.DataAccessServices;

namespace ServerImport
{
	/// <summary>
	/// Summary description for GetProjectByClientID.
	/// </summary>
	public class GetProjectByClientID : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;
	
		protected void Page_Load(object sender, System.EventArgs e)
		{
			string clientID = Request["clientID"];
			string userID = Request["userID"];

			// Both branches below replace this initial value.
			string output = "<ServiceResult><Result>" + ReturnCodes.ReturnCodeUnknown.ToString() + "</Result></ServiceResult>";
			System.Guid userGuid, clientGuid;
			// TryParse fails on null as well as on malformed text, so a missing parameter takes
			// the else branch. GetJobXMLByClientID takes the user GUID before the client GUID.
			if (System.Guid.TryParse(clientID, out clientGuid) && System.Guid.TryParse(userID, out userGuid))
			{
				RendererJob job = new DALRendererJob().GetJobXMLByClientID(userGuid, clientGuid, true);
	
				// Serialize the job to XML and return it
				XmlSerializer xmlSer = new XmlSerializer(typeof(RendererJob));
				MemoryStream memStream = new MemoryStream();
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memStream, System.Text.Encoding.UTF8);
				xmlTextWriter.Namespaces = true;
				xmlSer.Serialize(xmlTextWriter, job);
				xmlTextWriter.Close();
				memStream.Close();
	
				// GetBuffer can return more than the written bytes, so the text is trimmed to run
				// from the first character code 60 through the last character code 62.
				string xml = System.Text.Encoding.UTF8.GetString(memStream.GetBuffer());
				xml = xml.Substring(xml.IndexOf(System.Convert.ToChar(60)));
				output = xml.Substring(0, (xml.LastIndexOf(System.Convert.ToChar(62)) + 1));
			}
			else
			{
				output = "<ServiceResult><Result>" + ReturnCodes.ReturnCodeUnknown.ToString() + "</Result><Message>Bad or missing inputs</Message></ServiceResult>";
			}
			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Write(output);
			Response.End();
		}
	}
}
