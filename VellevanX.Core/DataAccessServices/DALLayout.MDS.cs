using System;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>
    /// The layouts feeds and the MDS layouts: documents by product type (type) and client type, with a status
    /// (W work in progress, R ready for review, A approved, P published, X rejected) and a (sub)category.
    /// </summary>
    public partial class DALLayout
    {
        private const string MDSColumns = "SELECT id, type, clienttypeid, status, name, categorypk, subcategorypk, layoutxml::text FROM mdslayouts WHERE ";

        /// <summary>
        /// &lt;Layouts&gt; of a client type (type) in a layout category (id), either empty for all: the layouts the editor
        /// submitted (TypeLayout documents; once made MDS layouts, shown as those) and the MDS layouts (published ones only when activeOnly).
        /// </summary>
        public string GetAvailableLayoutsXML(string lang, string type, string id, bool activeOnly)
        {
            int clientType = int.TryParse(type, out clientType) ? clientType : -1;
            int category = int.TryParse(id, out category) ? category : -1;
            XElement layouts = new XElement("Layouts");
            Sql.Each("SELECT layoutdocument(l.layoutpk)::text FROM layouts l WHERE (@p0 = -1 OR l.clienttypeid = @p0) " +
                "AND (@p1 = -1 OR EXISTS (SELECT 1 FROM layoutcategorylayouts c WHERE c.layoutpk = l.layoutpk AND c.layoutcategorypk = @p1)) " +
                "AND NOT EXISTS (SELECT 1 FROM mdslayouts m WHERE m.id = l.layoutpk" + (activeOnly ? " AND m.status = 'P'" : "") + ") ORDER BY l.created",
                r => layouts.Add(XElement.Parse(r.GetString(0))), "@p0", clientType, "@p1", category);
            AddMDSLayouts(layouts, "(@p0 = -1 OR clienttypeid = @p0) AND (@p1 = -1 OR @p1 IN (categorypk, subcategorypk))" + (activeOnly ? " AND status = 'P'" : ""),
                "@p0", clientType, "@p1", category);
            return layouts.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>&lt;Layouts&gt;: the MDS layouts of a product type and with an id (either empty for all), published ones only when activeOnly.</summary>
        public string GetAvailableMDSLayoutsXML(string lang, string imageType, string id, bool activeOnly)
        {
            int type = int.TryParse(imageType, out type) ? type : -1;
            return AddMDSLayouts(new XElement("Layouts"), "(@p0 = -1 OR type = @p0) AND (@p1 = '' OR id = @p1)" + (activeOnly ? " AND status = 'P'" : ""),
                "@p0", type, "@p1", (id ?? "").Replace("-", "")).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>&lt;Layouts type=".."&gt;: the MDS layouts of a product type, published ones or all.</summary>
        public string GetMDSTypeLayoutsXML(int type, bool all)
        {
            return AddMDSLayouts(new XElement("Layouts", new XAttribute("type", type)), "type = @p0" + (all ? "" : " AND status = 'P'"), "@p0", type)
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Makes the layouts the editor submitted MDS layouts (work in progress); true when that ran.</summary>
        public bool ConvertMDSLayouts(string lang)
        {
            return Convert.ToInt32(Sql.Scalar("SELECT vellevanx.convertmdslayouts()")) >= 0;
        }

        /// <summary>Adds an MDS layout (work in progress); answers its id.</summary>
        public string InsertMDSTypeLayout(int type, int clientTypeId, string layout, string authorId, int category, int subcategory,
            string newSubcategory, string name, int makecategorydefault)
        {
            return Save(null, type, clientTypeId, layout, authorId, category, subcategory, newSubcategory, name, makecategorydefault);
        }

        public string UpdateMDSTypeLayout(string id, string type, string clientTypeId, string layoutXml, string authorId, int categoryPk,
            int subCategoryPk, string newSubcategory, string layoutName, int makecategorydefault)
        {
            return Save(id.Replace("-", ""), int.Parse(type), int.Parse(clientTypeId), layoutXml, authorId, categoryPk, subCategoryPk,
                newSubcategory, layoutName, makecategorydefault);
        }

        /// <summary>Sets the status of an MDS layout; false when there is no such layout.</summary>
        public bool UpdateMDSTypeLayoutStatus(string id, string type, string clientTypeId, string status)
        {
            return Sql.Exec("UPDATE mdslayouts SET status = @p0, updated = LOCALTIMESTAMP WHERE id = @p1 AND type = @p2 AND clienttypeid = @p3",
                "@p0", status, "@p1", id, "@p2", int.Parse(type), "@p3", int.Parse(clientTypeId)) > 0;
        }

        /// <summary>The MDS layouts awaiting an approver (ready for review, approved), by client type and status.</summary>
        public XElement GetLayoutReviewCounts()
        {
            return Counts("LayoutReviewCounts", "mdslayouts", "R,A");
        }

        public XElement GetLayoutWorkInProgress()
        {
            return Counts("LayoutWorkInProgress", "mdslayouts", "W");
        }

        /// <summary>&lt;name&gt;&lt;Count clientTypeId status count/&gt;...: the rows of a table with one of the statuses.</summary>
        internal static XElement Counts(string name, string table, string statuses)
        {
            return Sql.List(name, "Count", "clientTypeId,status,count", "SELECT clienttypeid, status, count(*) FROM " + table +
                " WHERE status = ANY (string_to_array(@p0, ',')) GROUP BY clienttypeid, status ORDER BY 1, 2", "@p0", statuses);
        }

        private static string Save(string id, int type, int clientTypeId, string layout, string authorId, int category, int subcategory,
            string newSubcategory, string name, int makecategorydefault)
        {
            return (string)Sql.Scalar("SELECT vellevanx.savemdstypelayout(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                "@p0", id, "@p1", type, "@p2", clientTypeId, "@p3", layout, "@p4", authorId, "@p5", category, "@p6", subcategory,
                "@p7", newSubcategory, "@p8", name, "@p9", makecategorydefault);
        }

        /// <summary>Adds each MDS layout matching the condition: its document, with its id, type, status... as attributes.</summary>
        private static XElement AddMDSLayouts(XElement layouts, string where, params object[] values)
        {
            Sql.Each(MDSColumns + where + " ORDER BY pk", r => layouts.Add(Sql.Attributes(XElement.Parse(r.GetString(7)), r, "id,type,clientTypeId,status,name,category,subcategory")), values);
            return layouts;
        }
    }
}
