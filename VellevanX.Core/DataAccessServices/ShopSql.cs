using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Parameterized SQL for the shop's data code: args are name/value pairs ("@x", value).</summary>
    internal static class ShopSql
    {
        public static List<Dictionary<string, object>> Rows(string sql, params object[] args)
        {
            return Run(sql, args, command =>
            {
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
                return rows;
            });
        }

        /// <summary>The first row, or null.</summary>
        public static Dictionary<string, object> Row(string sql, params object[] args)
        {
            List<Dictionary<string, object>> rows = Rows(sql, args);
            return rows.Count > 0 ? rows[0] : null;
        }

        public static int Exec(string sql, params object[] args)
        {
            return Run(sql, args, command => command.ExecuteNonQuery());
        }

        public static object Scalar(string sql, params object[] args)
        {
            return Run(sql, args, command => command.ExecuteScalar());
        }

        private static T Run<T>(string sql, object[] args, Func<SqlCommand, T> run)
        {
            return DALBaseDataAccessService.Run(CommandType.Text, sql, args, run);
        }

        public static string Str(this Dictionary<string, object> row, string column)
        {
            return row[column] == null ? null : Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture);
        }

        public static double Num(this Dictionary<string, object> row, string column)
        {
            return row[column] == null ? 0 : Convert.ToDouble(row[column]);
        }
    }
}
