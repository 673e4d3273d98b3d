/*
 * Reads the Pilot XML file into settings and connection strings and serves both by lookup. The
 * first read through Access or Lookup loads the file named by the pilotFilePath app setting. A
 * later Initialize call with reload set rebuilds both dictionaries and swaps them in whole under a
 * lock, while readers take no lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web.Hosting;
using System.Xml.Linq;

namespace VellevanX.Core.Utility
{
    /// <summary>
    /// The Pilot settings file: &lt;Pilot&gt; with &lt;add key="" value=""/&gt; settings and
    /// &lt;connection server="" name="" value=""/&gt; connection strings.
    /// </summary>
    public static class Pilot
    {
        public sealed class Settings
        {
            /// <summary>
            /// Initialize replaces this dictionary whole and never edits it, so a reader holds
            /// either the old set or the new one. Keys compare case-sensitively, unlike
            /// connections.
            /// </summary>
            internal Dictionary<string, string> values = new Dictionary<string, string>();

            public string this[string key]
            {
                get
                {
                    EnsureInitialized();
                    string value;
                    // A key that is not in the file gives null.
                    return values.TryGetValue(key, out value) ? value : null;
                }
            }
        }

        private static readonly Settings access = new Settings();
        private static Dictionary<string, string> connections = new Dictionary<string, string>();
        private static string loadedFrom;

        public static Settings Access
        {
            get { return access; }
        }

        /// <summary>Loads the Pilot file; a relative path is taken from the application's folder.</summary>
        public static bool Initialize(string pilotFilePath, string applicationName, bool reload)
        {
            lock (access)
            {
                // Once a file is loaded, later calls without reload return at once and never read
                // their path.
                if (loadedFrom != null && !reload)
                {
                    return true;
                }
                string path = pilotFilePath;
                if (!Path.IsPathRooted(path))
                {
                    // Outside ASP.NET hosting, ApplicationPhysicalPath is null, so the app
                    // domain's base directory is used instead.
                    path = Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, path);
                }
                // A missing or malformed file throws here. loadedFrom then stays null and the old
                // values remain, so the next read tries to load again.
                XElement root = XElement.Load(path);
                Dictionary<string, string> values = new Dictionary<string, string>();
                Dictionary<string, string> conns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (XElement add in root.Descendants("add"))
                {
                    // add elements are found at any depth. A repeated key keeps the last value,
                    // and an add without a key attribute throws because a dictionary key can't be
                    // null.
                    values[(string)add.Attribute("key")] = (string)add.Attribute("value");
                }
                foreach (XElement conn in root.Descendants("connection"))
                {
                    // A missing server attribute adds nothing, so no server and name "main" give
                    // "|main". This is the same key Lookup builds for a null or empty server.
                    conns[(string)conn.Attribute("server") + "|" + (string)conn.Attribute("name")] = (string)conn.Attribute("value");
                }
                access.values = values;
                connections = conns;
                // Set only after both dictionaries are in place.
                loadedFrom = path;
                return true;
            }
        }

        /// <summary>The connection string of a database on a server ("" for the default server).</summary>
        public static string Lookup(string server, string database)
        {
            EnsureInitialized();
            string value;
            return connections.TryGetValue((server ?? "") + "|" + database, out value) ? value : null;
        }

        private static void EnsureInitialized()
        {
            if (loadedFrom == null)
            {
                Initialize(ConfigurationManager.AppSettings["pilotFilePath"], "VellevanX.Server.Web", false);
            }
        }
    }
}
