using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    /// <summary>A settings document an account keeps on the server, by name.</summary>
    public abstract class XmlSettings
    {
        public string AccountID { get; private set; }
        public string Xml { get; private set; }

        protected XmlSettings(string accountID, string xml)
        {
            AccountID = accountID;
            Xml = xml;
        }

        public abstract string SettingsName { get; }

        /// <summary>Stores the document for the account, in place of the one it had under this name.</summary>
        public bool SaveXML()
        {
            return Sql.Exec("VellevanX.SaveAccountSettings", "@accountID", AccountID, "@settingsName", SettingsName, "@settingsXml", Xml) == 1;
        }
    }

    public class CalendarDays : XmlSettings
    {
        public CalendarDays(string accountID, string xml) : base(accountID, xml)
        {
        }

        public override string SettingsName
        {
            get { return "CalendarDays"; }
        }
    }

    public class VellevanPreferences : XmlSettings
    {
        public VellevanPreferences(string accountID, string xml) : base(accountID, xml)
        {
        }

        public override string SettingsName
        {
            get { return "VellevanPreferences"; }
        }
    }
}
