/*
 * Returns the holidays for an optional group list and language as XML, or a result-code XML on any
 * failure. Page_Load checks the groups parameter, opens a connection with DBConn, fills a DataSet
 * from a stored procedure and always closes the connection with DBDConn. It then nests the rows
 * under group elements in holidayXml using CreateElement. The outer finally writes whatever
 * returnXML holds, so every path, errors included, ends in one XML response.
 */
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;

public class Holiday : System.Web.UI.Page
{
  protected string returnXML;

  protected System.Data.SqlClient.SqlConnection conn;
  protected System.Data.SqlClient.SqlCommand comm;

  protected void Page_Load(object sender, EventArgs e)
  {
    // Get paramaters.
    string groups = Request["groups"] ?? "";
    string language = Request["language"] ?? "";

    // Catch all exceptions to guarantee return xml.
    try
    {

      // Security Check
      // Allow only comma sepearated alpha inputs, max length of 4 (for group PKs) and must end with a comma.
      // Note:  This has to be regex as group is passed in as list, even though it's only currently ever one
      //        value, in the case of multiple values - use is to lookup by group in group table, not exact list.
      Regex groupFilter = new Regex("^([A-Z]{2,4},)+$");
      // An empty groups value skips the pattern check, and @groups is then not sent. Example:
      // "US,CA," passes, while "US" (no trailing comma), "us," (lowercase), "USAXX," (five
      // letters) or anything over 128 characters fails.
      if (groups.Length > 128 || groups.Length > 0 && !groupFilter.IsMatch(groups))
      {
        // Set before throwing so that the catch keeps ParametersInvalid instead of replacing it
        // with Unknown.
        returnXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ParametersInvalid);
        throw new Exception("Invalid 'groups' list.");
      }

      // Call database to get holidays.
      DataSet ds = new DataSet();
      // The inner finally closes the connection even when Fill throws; the exception then reaches
      // the outer catch.
      try
      {
        DBConn();
        comm.CommandText = "VellevanX.GetHolidays";
        if (groups.Length > 0) comm.Parameters.AddWithValue("@groups", groups);
        if (language.Length > 0) comm.Parameters.AddWithValue("@language", language);
        System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(comm);
        da.Fill(ds);
      }
      finally
      {
        DBDConn();
      }
      DataTable dt = ds.Tables[0];
      // An empty result set counts as an error and yields the Unknown result code, not an empty
      // holidays element.
      if (dt.Rows.Count == 0)
      {
        // Could not find any holidays, just return an error.
        throw new Exception("No holidays returned.");
      }

      // Build result xml.
      XmlNode holidays = holidayXml.CreateNode(XmlNodeType.Element, "holidays", holidayXml.NamespaceURI);
      holidayXml.AppendChild(holidays);

      ArrayList seenGroupIDs = new ArrayList();
      ArrayList groupList = new ArrayList();

      // Rows need not be sorted by group: a group element is created the first time its id is
      // seen, and each holiday is then attached to its group by an XPath lookup on the id child.
      foreach (DataRow row in dt.Rows)
      {
        string groupId = (string)row["holidayGroupPK"];

        // If we haven't seen this holiday group yet, append it to xml.
        if (!seenGroupIDs.Contains(groupId))
        {
          seenGroupIDs.Add(groupId);
          XmlNode group = holidayXml.CreateNode(XmlNodeType.Element, "group", holidayXml.NamespaceURI);
          group.AppendChild(CreateElement("id", groupId));
          holidays.AppendChild(group);
        }

        XmlNode holiday = holidayXml.CreateNode(XmlNodeType.Element, "holiday", holidayXml.NamespaceURI);
        holiday.AppendChild(CreateElement("englishName", (string)row["enResourceValue"]));
        holiday.AppendChild(CreateElement("name", (string)row["resourceValue"]));
        holiday.AppendChild(CreateElement("isCalculated", ((bool)row["isCalculated"]).ToString()));
        // Fixed-date holidays carry month, day and duration; calculated ones carry only the two
        // names and the flag.
        if (!(bool)row["isCalculated"])
        {
          holiday.AppendChild(CreateElement("month", row["month"].ToString()));
          holiday.AppendChild(CreateElement("day", row["day"].ToString()));
          holiday.AppendChild(CreateElement("duration", row["duration"].ToString()));
        }

        holidays.SelectSingleNode("group[id='" + groupId + "']").AppendChild(holiday);
      }
      returnXML = holidayXml.OuterXml;

      return;
    }
    catch (Exception exc)
    {
      if (string.IsNullOrEmpty(returnXML))
        returnXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Unknown);
      Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
          "Error getting holidays for groups " + groups + ".",
          exc,
          System.Diagnostics.EventLogEntryType.Warning);
      return;
    }
    finally
    {
      Response.Clear();
      Response.ContentType = "text/xml";
      Response.Write(returnXML);
      Response.End();
    }
  }

  /// <summary>
  /// Creates the element in holidayXml's namespace but does not attach it; the caller appends it.
  /// </summary>
  protected XmlNode CreateElement(string name, string innerText = "")
  {
    XmlNode element = holidayXml.CreateNode(XmlNodeType.Element, name, holidayXml.NamespaceURI);
    element.InnerText = innerText;
    return element;
  }

  /// <summary>
  /// Opens a new connection and prepares comm as a stored-procedure command with a 60-second
  /// timeout; any failure is logged and rethrown to the caller.
  /// </summary>
  protected void DBConn()
  {
    try
    {
      conn = new System.Data.SqlClient.SqlConnection(Pilot.Lookup("", "VellevanX"));
      conn.Open();

      comm = new System.Data.SqlClient.SqlCommand();
      comm.CommandTimeout = 60;
      comm.Connection = conn;
      comm.CommandType = System.Data.CommandType.StoredProcedure;
    }
    catch (Exception exc)
    {
      Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "Could not initialize database connection.", exc, System.Diagnostics.EventLogEntryType.Error);
      throw;
    }
  }

  /// <summary>
  /// Does nothing when conn is null, for example when the connection could not be created;
  /// otherwise it closes the connection and drops both references.
  /// </summary>
  protected void DBDConn()
  {
    if (conn != null)
    {
      conn.Close();
      comm = null;
      conn = null;
    }
  }

  /// <summary>
  /// One document per page instance; Page_Load adds its single holidays root to it.
  /// </summary>
  protected XmlDocument holidayXml = new XmlDocument();
}
