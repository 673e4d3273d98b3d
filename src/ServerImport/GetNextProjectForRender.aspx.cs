/*
 * Returns the next renderer job as XML. Page_Load reads the requesting server, process key and
 * project XML version, asks DALRendererJob for the next job, makes local image paths relative when
 * S3 is off, then serializes the job and writes it as the whole response. A failure in the job
 * lookup is logged, and a null job is serialized instead.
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
using System.Configuration;
using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.Objects;
using VellevanX.Core.Schemas.RendererJob;
using VellevanX.Core.DataAccessServices;

namespace ServerImport
{
	/// <summary>
	/// Summary description for GetNextProjectForRender.
	/// </summary>
	public class GetNextProjectForRender : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		//------------------------------------------------------------------------------------
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Without a server parameter, the caller's address identifies the server.
			string server = Request["server"];
			if (server == null)
			{
				server = Request.UserHostAddress;
			}
			// pk defaults to -1 when absent; when present it must parse as a long or long.Parse
			// throws.
			long processID = Request["pk"] != null ? long.Parse(Request["pk"]) : -1;
			string projectXMLVersion = Request["projectXMLVersion"];
			int projectXMLVersionNumber = 0;

			if (projectXMLVersion != null)
			{
				try
				{
					// Only a FormatException falls back to 0; an absent version is also 0.
					projectXMLVersionNumber = int.Parse(projectXMLVersion);
				}
				catch (System.FormatException)
				{
					projectXMLVersionNumber = 0;
				}
			}

			RendererJob job;
			DALRendererJob dalRendererJob = new DALRendererJob();			
			try
			{
				job = dalRendererJob.GetNextJobXML(server, projectXMLVersionNumber, processID);
			}
			catch (Exception exc)
			{
				VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc);
				job = null;
			}

			// Only for local storage. globalCacheDirectory in appSettings must be set and
			// non-empty here, since string.Replace rejects a null or empty search value.
			if (job != null && job.order != null && !bool.Parse(Pilot.Access["useS3"]))
			{
				string projectRoot = System.Configuration.ConfigurationManager.AppSettings["globalCacheDirectory"];
				for (int i = 0; i < job.order.images.Length; i++)
				{
					if (!job.order.images[i].isServerResource)
					{
						// Strips the cache root and flips separators: with root D:\cache, the path
						// D:\cache\p\1.jpg becomes /p/1.jpg. Server resources keep their paths.
						job.order.images[i].path = job.order.images[i].path.Replace(projectRoot, "").Replace('\\','/');
					}
				}
			}

			// Serialize the job to XML and return it
			XmlSerializer xmlSer = new XmlSerializer(typeof(RendererJob));
			MemoryStream memStream = new MemoryStream();
			XmlTextWriter xmlTextWriter = new XmlTextWriter(memStream, System.Text.Encoding.UTF8);
			xmlTextWriter.Namespaces = true;
			xmlSer.Serialize(xmlTextWriter, job);
			xmlTextWriter.Close();
			memStream.Close();

			// GetBuffer returns the stream's whole internal array, which can run past the bytes
			// written, so the text is cut to run from the first character with code 60 to the last
			// with code 62.
			string xml = System.Text.Encoding.UTF8.GetString(memStream.GetBuffer());
			xml = xml.Substring(xml.IndexOf(System.Convert.ToChar(60)));
			string output = xml.Substring(0, (xml.LastIndexOf(System.Convert.ToChar(62)) + 1));

			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Write(output);
			Response.End();
		}
	}
}
