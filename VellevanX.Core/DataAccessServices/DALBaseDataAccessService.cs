using System;
using System.Data;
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

        /// <summary>
        /// Runs a command (SQL text or a stored procedure) on a new connection with its parameters as name/value pairs
        /// ("@x", value; null goes as NULL).
        /// </summary>
        internal static T Run<T>(CommandType type, string sql, object[] nameValues, Func<SqlCommand, T> run)
        {
            using (SqlConnection conn = new DALBaseDataAccessService().DBConn())
            using (SqlCommand command = new SqlCommand(sql, conn) { CommandType = type })
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
                }
                return run(command);
            }
        }
    }
}
