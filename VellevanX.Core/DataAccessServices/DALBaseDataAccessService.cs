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
        /// Runs a command (SQL text or a stored procedure) with its parameters as name/value pairs ("@x", value; null
        /// goes as NULL), on the transaction given (its connection), else on a new connection.
        /// </summary>
        internal static T Run<T>(SqlTransaction transaction, CommandType type, string sql, object[] nameValues, Func<SqlCommand, T> run)
        {
            SqlConnection conn = transaction != null ? transaction.Connection : new DALBaseDataAccessService().DBConn();
            try
            {
                using (SqlCommand command = new SqlCommand(sql, conn, transaction) { CommandType = type })
                {
                    for (int i = 0; i < nameValues.Length; i += 2)
                    {
                        command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
                    }
                    return run(command);
                }
            }
            finally
            {
                if (transaction == null)
                {
                    conn.Dispose();
                }
            }
        }
    }
}
