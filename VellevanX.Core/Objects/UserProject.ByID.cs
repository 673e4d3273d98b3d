/*
 * Fills a UserProject's stored fields from its userprojects row, chosen by key alone.
 */
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    public partial class UserProject
    {
        /// <summary>Loads a project by its key (ownerID is not used); false when there is none.</summary>
        public bool GetUserProjectByID(long projectID, string ownerID = null)
        {
            // Set inside the row callback. With no matching row the callback never runs, every
            // property keeps its old value, and the method returns false.
            bool found = false;
            Sql.Each("SELECT userprojectpk, clientid, userid, name, producttype, productsubtypepk, projectxmlversion, created, modified " +
                "FROM userprojects WHERE userprojectpk = @id", reader =>
            {
                // Columns are read by position, so the order here must match the SELECT list.
                UserProjectPK = reader.GetInt64(0);
                ClientID = reader.GetGuid(1);
                UserID = reader.GetGuid(2);
                Name = reader.GetString(3);
                ProductType = reader.GetInt32(4);
                ProductSubTypePK = reader.GetInt32(5);
                ProjectXMLVersion = reader.GetInt32(6);
                Created = reader.GetDateTime(7);
                Modified = reader.GetDateTime(8);
                found = true;
            }, "@id", projectID);
            return found;
        }
    }
}
