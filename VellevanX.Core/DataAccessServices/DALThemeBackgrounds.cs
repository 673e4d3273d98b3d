using System.Collections.Generic;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>The backgrounds of the published themes, as the image server lists them (BackgroundsNavigation).</summary>
    public class DALThemeBackgrounds
    {
        /// <summary>&lt;BackgroundsNavigation&gt;&lt;backgrounds&gt; with a &lt;navElement id name&gt; of backgrounds for a theme (id; empty: all).</summary>
        public string GetAvailableThemesBackgroundsXML(string lang, string id)
        {
            return new XElement("BackgroundsNavigation", new XElement("backgrounds", ByTheme(id ?? "").Values)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Each published theme's navElement of &lt;background id&gt;&lt;highres/&gt;&lt;lowres/&gt;&lt;thumbnail/&gt;, by theme id.</summary>
        internal static Dictionary<string, XElement> ByTheme(string themeId)
        {
            var themes = new Dictionary<string, XElement>();
            Sql.Each("SELECT t.themepk, t.name, b.backgroundpk, b.highresfile, b.lowresfile, b.thumbnailfile FROM themes t " +
                "JOIN themebackgrounds tb ON tb.themepk = t.themepk JOIN backgrounds b ON b.backgroundpk = tb.backgroundpk " +
                "WHERE t.status = 'P' AND (@p0 = '' OR t.themepk = @p0) ORDER BY t.name, t.themepk, b.backgroundpk", r =>
            {
                XElement theme;
                if (!themes.TryGetValue(r.GetString(0), out theme))
                {
                    themes[r.GetString(0)] = theme = new XElement("navElement", new XAttribute("id", r.GetString(0)), new XAttribute("name", r.GetString(1)));
                }
                theme.Add(new XElement("background", new XAttribute("id", r.GetString(2)), new XElement("highres", r[3] as string),
                    new XElement("lowres", r[4] as string), new XElement("thumbnail", r[5] as string)));
            }, "@p0", themeId.Replace("-", ""));
            return themes;
        }
    }
}
