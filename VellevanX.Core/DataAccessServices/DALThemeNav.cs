using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>
    /// The theme navigation of a product type: &lt;ThemeNav&gt; with the category tree as &lt;navElement id name&gt;,
    /// each holding its themes as &lt;theme id name status ... sortOrder&gt; in their order.
    /// </summary>
    public class DALThemeNav
    {
        /// <summary>The editor's: published themes only, with their backgrounds when asked.</summary>
        public string GetAvailableThemesNavXML(string lang, string id, bool doIncludeBGDetails)
        {
            return Nav(lang, id, false, false, doIncludeBGDetails);
        }

        /// <summary>The MDS's: themes of every status when all, with the count of themes of each category when showCount.</summary>
        public string GetAvailableMDSThemesNavXML(string lang, string id, bool showCount, bool all)
        {
            return Nav(lang, id, showCount, all, false);
        }

        private static string Nav(string lang, string id, bool showCount, bool all, bool backgrounds)
        {
            int type = int.TryParse(id, out type) ? type : -1;
            XElement nav = new XElement("ThemeNav");
            var categories = new Dictionary<long, XElement>();
            Sql.Each("SELECT c.pk, c.parentcategory, COALESCE(l.name, en.name, '') FROM mdsthemecategories c " +
                "LEFT JOIN mdsthemecategorynames en ON en.pk = c.pk AND en.language = 'en' " +
                "LEFT JOIN mdsthemecategorynames l ON l.pk = c.pk AND l.language = @p0 ORDER BY c.parentcategory NULLS FIRST, c.sortorder, c.pk", r =>
            {
                XElement category = new XElement("navElement", new XAttribute("id", r.GetInt64(0)), new XAttribute("name", r.GetString(2)));
                categories[r.GetInt64(0)] = category;
                (r.IsDBNull(1) ? nav : categories[r.GetInt64(1)]).Add(category);
            }, "@p0", lang);
            Dictionary<string, XElement> themeBackgrounds = backgrounds ? DALThemeBackgrounds.ByTheme("") : null;
            Sql.Each("SELECT t.themepk, t.name, t.status, t.lowresthumbnail, t.highresthumbnail, tc.sortorder, tc.categorypk " +
                " FROM themethemecategories tc JOIN themes t ON t.themepk = tc.themepk " +
                "WHERE (@p0 = -1 OR t.producttypeid = @p0) AND (@p1 = 1 OR t.status = 'P') ORDER BY tc.sortorder, t.name", r =>
            {
                XElement theme = Sql.Attributes(new XElement("theme"), r, "id,name,status,lowresThumbnail,highresThumbnail,sortOrder");
                XElement themeBackground;
                if (themeBackgrounds != null && themeBackgrounds.TryGetValue(r.GetString(0), out themeBackground))
                {
                    theme.Add(themeBackground.Elements());
                }
                categories[r.GetInt64(6)].Add(theme);
            }, "@p0", type, "@p1", all ? 1 : 0);
            if (showCount)
            {
                foreach (XElement category in categories.Values)
                {
                    category.SetAttributeValue("count", category.Elements("theme").Count());
                }
            }
            return nav.ToString(SaveOptions.DisableFormatting);
        }
    }
}
