using System;
using System.Configuration;
using System.Xml.Linq;
using VellevanX.Core.DataAccessServices;

namespace Core.Helpers
{
    /// <summary>The editor's corners and backers, read again from the database after refreshTime minutes.</summary>
    public partial class ServerDataCache
    {
        /// <summary>&lt;Corners&gt; with a &lt;Corner id name highres lowres thumbnail/&gt; each.</summary>
        public string CornersXML
        {
            get
            {
                return Cached("corners", () => Sql.List("Corners", "Corner", "id,name,highres,lowres,thumbnail",
                    "SELECT cornerpk, name, highresfile, lowresfile, thumbnailfile FROM corners ORDER BY sortorder, cornerpk"));
            }
        }

        /// <summary>&lt;Backers&gt; with a &lt;Backer id name clientTypeID status/&gt; for each backer design.</summary>
        public string AllBackersClientXml
        {
            get
            {
                return Cached("allBackers", () => Sql.List("Backers", "Backer", "id,name,clientTypeID,status",
                    "SELECT themepk, name, clienttypeid, status FROM themes WHERE isbacker ORDER BY name, themepk"));
            }
        }

        public void AllBackers_ForceRefresh()
        {
            AppValues["allBackers_timestamp"] = null;
        }

        private string Cached(string key, Func<XElement> load)
        {
            object timestamp = AppValues[key + "_timestamp"];
            if (timestamp == null || DateTime.Now.Subtract((DateTime)timestamp).TotalMinutes > int.Parse(ConfigurationManager.AppSettings["refreshTime"]))
            {
                AppValues[key] = load().ToString(SaveOptions.DisableFormatting);
                AppValues[key + "_timestamp"] = DateTime.Now;
            }
            return (string)AppValues[key];
        }
    }
}
