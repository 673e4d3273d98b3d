using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Runs stored procedures on a database that the Pilot file names ("default": VellevanX on the default server).</summary>
    public class DBHelper
    {
        private readonly string connectionString;

        public DBHelper(string server, string database)
        {
            connectionString = Pilot.Lookup(server == "default" ? "" : server, database == "default" ? "VellevanX" : database);
        }

        public static SqlParameter NewParameter<T>(string name, T value)
        {
            return NewParameter(name, value, false);
        }

        /// <summary>A parameter; with nullWhenEmpty, a null, empty or default value is sent as NULL.</summary>
        public static SqlParameter NewParameter<T>(string name, T value, bool nullWhenEmpty)
        {
            object sent = value;
            if (value is char)
            {
                sent = value.ToString();
            }
            if (value == null || (nullWhenEmpty && (Equals(value, default(T)) || "".Equals(sent))))
            {
                sent = DBNull.Value;
            }
            return new SqlParameter(name, sent);
        }

        /// <summary>Runs a stored procedure and answers the rows it affected.</summary>
        public int GetQueryRowCount(string storedProcedure, List<SqlParameter> parameters, int timeout)
        {
            return Run(storedProcedure, parameters, timeout, command => command.ExecuteNonQuery());
        }

        /// <summary>Runs a stored procedure and answers the first column of its first row.</summary>
        public T GetQueryScalar<T>(string storedProcedure, List<SqlParameter> parameters, int timeout)
        {
            return Run(storedProcedure, parameters, timeout, command =>
            {
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? default(T) : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            });
        }

        private TResult Run<TResult>(string storedProcedure, List<SqlParameter> parameters, int timeout, Func<SqlCommand, TResult> run)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(storedProcedure, conn))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = timeout;
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                conn.Open();
                return run(command);
            }
        }
    }
}
