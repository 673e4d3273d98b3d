using System.Data.SqlClient;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    public partial class UserProject
    {
        /// <summary>Loads a project by its key (ownerID is not used); false when there is none.</summary>
        public bool GetUserProjectByID(long projectID, string ownerID = null)
        {
            using (SqlConnection conn = new DALBaseDataAccessService().DBConn())
            using (SqlCommand command = new SqlCommand("SELECT userprojectpk, clientid, userid, name, producttype, productsubtypepk, projectxmlversion, created, modified " +
                "FROM userprojects WHERE userprojectpk = @id", conn))
            {
                command.Parameters.AddWithValue("@id", projectID);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return false;
                    }
                    UserProjectPK = reader.GetInt64(0);
                    ClientID = reader.GetGuid(1);
                    UserID = reader.GetGuid(2);
                    Name = reader.GetString(3);
                    ProductType = reader.GetInt32(4);
                    ProductSubTypePK = reader.GetInt32(5);
                    ProjectXMLVersion = reader.GetInt32(6);
                    Created = reader.GetDateTime(7);
                    Modified = reader.GetDateTime(8);
                    return true;
                }
            }
        }
    }
}
