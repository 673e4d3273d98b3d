namespace VellevanX.Core.DataAccessServices
{
    /// <summary>The editor's sections.</summary>
    public class DALSection
    {
        /// <summary>&lt;Sections&gt; with a &lt;Section id clientTypeID name/&gt; for a section (id) or all (-1), named in a language (else English).</summary>
        public string GetAvailableSectionsXML(string lang, int id)
        {
            return Sql.List("Sections", "Section", "id,clientTypeID,name", "SELECT s.sectionpk, s.clienttypeid, COALESCE(l.name, en.name) " +
                "FROM sections s JOIN sectionnames en ON en.sectionpk = s.sectionpk AND en.language = 'en' " +
                "LEFT JOIN sectionnames l ON l.sectionpk = s.sectionpk AND l.language = @p0 WHERE @p1 = -1 OR s.sectionpk = @p1 ORDER BY s.clienttypeid, s.sortorder",
                "@p0", lang, "@p1", id).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }
    }
}
