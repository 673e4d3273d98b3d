using System.Data.SqlClient;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Base of the data access services: the connection to the VellevanX database.</summary>
    public class DALBaseDataAccessService
    {
        public static string ConnectionString
        {
            get { return Pilot.Lookup("", "VellevanX"); }
        }

        /// <summary>An open connection to the database.</summary>
        public SqlConnection DBConn()
        {
            SqlConnection conn = new SqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }
    }
}
