using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using VellevanX.Core.Objects;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>User projects as the order pages read them: the project to order, its pages, its store pricing, shares.</summary>
    public partial class DALUserProject : DALBaseDataAccessService
    {
        /// <summary>The latest version of an account's project (client id); OK, or ProjectNotFound and null.</summary>
        public Project GetUserProjectXML(AccountToken accountToken, string projectID, ref ReturnCodes returnCode)
        {
            var row = Sql.Row("SELECT v.projectxml::text AS projectxml FROM userprojects p JOIN userprojectversions v ON v.userprojectpk = p.userprojectpk " +
                "WHERE p.userid = @u AND p.clientid = @c ORDER BY v.versionnumber DESC LIMIT 1", "@u", new Guid(accountToken.token.accountID), "@c", new Guid(projectID));
            return Read(row == null ? null : row.Str("projectxml"), ref returnCode);
        }

        /// <summary>The project (client id) of a share; OK, or ProjectNotFound and null.</summary>
        public Project GetUserProjectSharedXML(long userProjectSharedPK, string projectID, ref ReturnCodes returnCode)
        {
            var row = Sql.Row("SELECT projectxml::text AS projectxml FROM userprojectshared WHERE userprojectsharedpk = @pk AND clientid = @c",
                "@pk", userProjectSharedPK, "@c", new Guid(projectID));
            return Read(row == null ? null : row.Str("projectxml"), ref returnCode);
        }

        private static Project Read(string xml, ref ReturnCodes returnCode)
        {
            returnCode = xml == null ? ReturnCodes.ProjectNotFound : ReturnCodes.OK;
            return xml == null ? null : (Project)new XmlSerializer(typeof(Project)).Deserialize(new StringReader(xml));
        }

        /// <summary>
        /// SUCCESS with &lt;StorePricing projectID pages&gt; and a &lt;Product id sku name price/&gt; for each product of the
        /// account's project's type and sub type, priced for its pages; ProjectNotFound when it is not the account's.
        /// </summary>
        public string GetUserProjectStorePricing(string accountID, long projectID)
        {
            var project = Sql.Row("SELECT p.producttype, p.productsubtypepk, (SELECT COUNT(*) FROM userprojectversions v, " +
                "unnest(xpath('/Project/pages/page', v.projectxml)) WHERE v.userprojectpk = p.userprojectpk AND v.versionnumber = " +
                "(SELECT MAX(versionnumber) FROM userprojectversions w WHERE w.userprojectpk = p.userprojectpk)) AS pages " +
                "FROM userprojects p WHERE p.userprojectpk = @pk AND p.userid = @u", "@pk", projectID, "@u", new Guid(accountID));
            if (project == null)
            {
                return ReturnCodesHelper.BuildResultXML(ReturnCodes.ProjectNotFound);
            }
            int pages = Convert.ToInt32(project["pages"]);
            XElement pricing = new XElement("StorePricing", new XAttribute("projectID", projectID), new XAttribute("pages", pages));
            foreach (XElement product in DALProduct.ProductsXML(new XElement("Products"), "en", false, (int)project["producttype"], (int)project["productsubtypepk"]).Elements())
            {
                double price = (double)product.Attribute("basePrice") + Math.Max(0, pages - (int)product.Attribute("includedPages")) * (double)product.Attribute("pagePrice");
                pricing.Add(new XElement("Product", product.Attribute("id"), product.Attribute("sku"), product.Attribute("name"), new XAttribute("price", Math.Round(price, 2))));
            }
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, pricing.ToString(SaveOptions.DisableFormatting));
        }

        public static int GetProjectPageCount(Project project)
        {
            return project.pages == null ? 0 : project.pages.page.Length;
        }

        /// <summary>The pages printed for an order of the project (its owner's account given).</summary>
        public static int GetTotalProjectPageCount(Project project, string accountID)
        {
            return GetProjectPageCount(project);
        }

        /// <summary>1 when the book is thick enough (40 pages) for text on its spine, else 0.</summary>
        public static int GetSpineTextFlag(Project project)
        {
            return GetProjectPageCount(project) >= 40 ? 1 : 0;
        }

        /// <summary>The client id of the image of the project's first page, or "" when it has no page.</summary>
        public static string GetProjectThumbnailPageID(Project project)
        {
            return GetProjectPageCount(project) > 0 ? project.pages.page[0].id : string.Empty;
        }

        /// <summary>&lt;Pages&gt; with a &lt;Page id/&gt; for each page, on one line; baseURL: where the account's page images are.</summary>
        public static string GetProjectPages(Project project, string accountID, ref string baseURL)
        {
            baseURL = Pilot.Access["s3ServiceURL"] + "/" + Pilot.Access["userImagesBucket"] + "/" + accountID + "/";
            return new XElement("Pages", (project.pages == null ? new ProjectPagesPage[0] : project.pages.page).Select(p => new XElement("Page", new XAttribute("id", p.id ?? ""))))
                .ToString(SaveOptions.DisableFormatting).Replace("'", "&apos;");
        }
    }
}
