using System.Data.SqlClient;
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
            XElement categories = new XElement("LayoutCategories");
            using (SqlConnection conn = DBConn())
            using (SqlCommand command = new SqlCommand(
                "SELECT c.layoutcategorypk, c.clienttypeid, COALESCE(l.name, en.name) FROM layoutcategories c " +
                "JOIN layoutcategorynames en ON en.layoutcategorypk = c.layoutcategorypk AND en.language = 'en' " +
                "LEFT JOIN layoutcategorynames l ON l.layoutcategorypk = c.layoutcategorypk AND l.language = @lang " +
                "WHERE (@clientTypeID = -1 OR c.clienttypeid = @clientTypeID) AND (c.active OR @activeOnly = 0) " +
                "ORDER BY c.clienttypeid, c.sortorder", conn))
            {
                command.Parameters.AddWithValue("@lang", lang);
                command.Parameters.AddWithValue("@clientTypeID", clientTypeID);
                command.Parameters.AddWithValue("@activeOnly", activeOnly ? 1 : 0);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        categories.Add(new XElement("LayoutCategory",
                            new XAttribute("id", reader.GetInt32(0)),
                            new XAttribute("clientTypeID", reader.GetInt32(1)),
                            new XAttribute("name", reader.GetString(2))));
                    }
                }
            }
            return categories.ToString(SaveOptions.DisableFormatting);
        }
    }
}
