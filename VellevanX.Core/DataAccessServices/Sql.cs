using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>
    /// Parameterized SQL for the data code: SQL text, or the name of a stored procedure (no space); args are name/value
    /// pairs ("@x", value; null goes as NULL). Each call runs on a new connection.
    /// </summary>
    internal static class Sql
    {
        public static List<Dictionary<string, object>> Rows(string sql, params object[] args)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            Each(sql, reader =>
            {
                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }, args);
            return rows;
        }

        /// <summary>The first row, or null.</summary>
        public static Dictionary<string, object> Row(string sql, params object[] args)
        {
            List<Dictionary<string, object>> rows = Rows(sql, args);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>The rows as a table (DBNull for NULL).</summary>
        public static DataTable Table(string sql, params object[] args)
        {
            return Run(sql, args, command =>
            {
                DataTable rows = new DataTable();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    rows.Load(reader);
                }
                return rows;
            });
        }

        public static void Each(string sql, Action<SqlDataReader> row, params object[] args)
        {
            Run(sql, args, command =>
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        row(reader);
                    }
                }
                return 0;
            });
        }

        /// <summary>&lt;root&gt; with an &lt;item&gt; a row, its columns (those not null) as the attributes named (comma list).</summary>
        public static XElement List(string root, string item, string names, string sql, params object[] args)
        {
            XElement list = new XElement(root);
            Each(sql, r => list.Add(Attributes(new XElement(item), r, names)), args);
            return list;
        }

        /// <summary>Sets the first columns of a row (those not null) as the attributes named (comma list) of an element.</summary>
        public static XElement Attributes(XElement element, SqlDataReader row, string names)
        {
            string[] attributeNames = names.Split(',');
            for (int i = 0; i < attributeNames.Length; i++)
            {
                if (!row.IsDBNull(i))
                {
                    element.SetAttributeValue(attributeNames[i], row.GetValue(i));
                }
            }
            return element;
        }

        public static int Exec(string sql, params object[] args)
        {
            return Run(sql, args, command => command.ExecuteNonQuery());
        }

        /// <summary>The first column of the first row, or null.</summary>
        public static object Scalar(string sql, params object[] args)
        {
            object value = Run(sql, args, command => command.ExecuteScalar());
            return value is DBNull ? null : value;
        }

        /// <summary>Runs a command of the SQL and args (e.g. to read output parameters).</summary>
        internal static T Run<T>(string sql, object[] args, Func<SqlCommand, T> run)
        {
            using (SqlConnection conn = new DALBaseDataAccessService().DBConn())
            using (SqlCommand command = new SqlCommand(sql, conn) { CommandType = sql.Contains(" ") ? CommandType.Text : CommandType.StoredProcedure })
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                }
                return run(command);
            }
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
