using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>
    /// Themes: MDS themes (a document whose root may carry id and name, listing its backgrounds as
    /// background[@id] with highres, lowres, thumbnail) and designs; their categories and status (as DALLayout's).
    /// </summary>
    public class DALThemes
    {
        private const string Columns = "SELECT t.themepk, t.name, t.status, t.producttypeid, t.productsubtypeid, t.clienttypeid, t.designername, t.editorname, " +
            "t.tags, t.lowresthumbnail, t.highresthumbnail, t.themexml::text FROM themes t WHERE ";
        private const string Names = "id,name,status,productTypeId,productSubTypeId,clientTypeId,designerName,editorName,tags,lowresThumbnail,highresThumbnail";

        /// <summary>&lt;Themes&gt;: the published themes of a product type (id) and with an id (themeID; null or * for all).</summary>
        public string GetAvailableThemesXML(string lang, string id, string themeID)
        {
            int type = int.TryParse(id, out type) ? type : -1;
            return Themes("t.status = 'P' AND (@p0 = -1 OR t.producttypeid = @p0) AND (@p1 IN ('', '*') OR t.themepk = @p1)", "@p0", type, "@p1", themeID ?? "")
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>&lt;Themes&gt; with a status, of a client type and sub type (0: any).</summary>
        public XElement GetThemesByStatus(int subTypeId, string status, int clientTypeId)
        {
            return Themes("t.status = @p0 AND (@p1 = 0 OR t.clienttypeid = @p1) AND (@p2 = 0 OR t.productsubtypeid = @p2)", "@p0", status, "@p1", clientTypeId, "@p2", subTypeId);
        }

        public XElement GetThemeReviewCounts()
        {
            return DALLayout.Counts("ThemeReviewCounts", "themes", "R,A");
        }

        public XElement GetThemeWorkInProgress()
        {
            return DALLayout.Counts("ThemeWorkInProgress", "themes", "W");
        }

        /// <summary>Adds an MDS theme (work in progress); answers its id and the MDS folder of its files.</summary>
        public KeyValuePair<string, string> InsertTheme(string xml, int productTypeId, int productSubTypeId, string designerName, string editorName,
            string tags, string lowresThumbnail, string highresThumbnail)
        {
            XElement.Parse(xml);
            return Save(null, xml, productTypeId, productSubTypeId, designerName, editorName, tags, lowresThumbnail, highresThumbnail);
        }

        /// <summary>Updates the MDS theme whose id the document's root carries.</summary>
        public KeyValuePair<string, string> UpdateTheme(string xml, int productTypeId, int productSubTypeId, string designerName, string editorName,
            string tags, string lowresThumbnail, string highresThumbnail)
        {
            string id = (string)XElement.Parse(xml).Attribute("id");
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("The theme document has no id.", "xml");
            }
            return Save(id.Replace("-", ""), xml, productTypeId, productSubTypeId, designerName, editorName, tags, lowresThumbnail, highresThumbnail);
        }

        /// <summary>Puts a theme last in a category; ConstraintException when it is there already.</summary>
        public void InsertThemeThemeCategory(string themeId, long categoryPk)
        {
            try
            {
                Sql.Exec("INSERT INTO themethemecategories (themepk, categorypk, sortorder) " +
                    "SELECT @p0, @p1, COALESCE(max(sortorder), 0) + 1 FROM themethemecategories WHERE categorypk = @p1", "@p0", themeId, "@p1", categoryPk);
            }
            catch (SqlException ex) when (ex.Number == 2627)
            {
                throw new ConstraintException(ex.Message);
            }
        }

        public void UpdateThemeThemeCategory(string themeId, long catId, short sortOrder)
        {
            if (Sql.Exec("UPDATE themethemecategories SET sortorder = @p0 WHERE themepk = @p1 AND categorypk = @p2", "@p0", sortOrder, "@p1", themeId, "@p2", catId) == 0)
            {
                throw new ArgumentException("Theme " + themeId + " is not in category " + catId + ".");
            }
        }

        public void UpdateThemeStatus(string id, string status)
        {
            if (Sql.Exec("UPDATE themes SET status = @p0, updated = LOCALTIMESTAMP WHERE themepk = @p1", "@p0", status, "@p1", id.Replace("-", "")) == 0)
            {
                throw new ArgumentException("No theme with id " + id + ".");
            }
        }

        private static KeyValuePair<string, string> Save(string id, string xml, int productTypeId, int productSubTypeId, string designerName,
            string editorName, string tags, string lowresThumbnail, string highresThumbnail)
        {
            id = (string)Sql.Scalar("SELECT vellevanx.savetheme(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                "@p0", id, "@p1", xml, "@p2", productTypeId, "@p3", productSubTypeId, "@p4", designerName, "@p5", editorName, "@p6", tags,
                "@p7", lowresThumbnail, "@p8", highresThumbnail);
            return new KeyValuePair<string, string>(id, "Static/Themes/" + id + "/");
        }

        /// <summary>&lt;Themes&gt;: each theme's document (a Theme element for designs) with its fields as attributes.</summary>
        private static XElement Themes(string where, params object[] values)
        {
            XElement themes = new XElement("Themes");
            Sql.Each(Columns + where + " ORDER BY t.name, t.themepk",
                r => themes.Add(Sql.Attributes(r.IsDBNull(11) ? new XElement("Theme") : XElement.Parse(r.GetString(11)), r, Names)), values);
            return themes;
        }
    }
}
