using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Layouts and their categories.</summary>
    public partial class DALLayout : DALBaseDataAccessService
    {
        /// <summary>
        /// &lt;LayoutCategories&gt; with a &lt;LayoutCategory id clientTypeID name/&gt; for each category of a product
        /// type (-1: all types), named in a language (English where it has no name).
        /// </summary>
        public string GetAvailableLayoutCategoriesXML(string lang, int clientTypeID, bool activeOnly)
        {
            return Sql.List("LayoutCategories", "LayoutCategory", "id,clientTypeID,name",
                "SELECT c.layoutcategorypk, c.clienttypeid, COALESCE(l.name, en.name) FROM layoutcategories c " +
                "JOIN layoutcategorynames en ON en.layoutcategorypk = c.layoutcategorypk AND en.language = 'en' " +
                "LEFT JOIN layoutcategorynames l ON l.layoutcategorypk = c.layoutcategorypk AND l.language = @lang " +
                "WHERE (@clientTypeID = -1 OR c.clienttypeid = @clientTypeID) AND (c.active OR @activeOnly = 0) " +
                "ORDER BY c.clienttypeid, c.sortorder", "@lang", lang, "@clientTypeID", clientTypeID, "@activeOnly", activeOnly ? 1 : 0)
                .ToString(SaveOptions.DisableFormatting);
        }
    }
}
