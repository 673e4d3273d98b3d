using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Parameterized SQL (@p0, @p1... in the order given) for the layout, theme and design data.</summary>
    internal static class DALDesignQuery
    {
        public static void Each(string sql, Action<SqlDataReader> row, params object[] values)
        {
            Run(sql, values, command =>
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

        public static object Scalar(string sql, params object[] values)
        {
            object value = Run(sql, values, command => command.ExecuteScalar());
            return value is DBNull ? null : value;
        }

        public static int Execute(string sql, params object[] values)
        {
            return Run(sql, values, command => command.ExecuteNonQuery());
        }

        /// <summary>&lt;root&gt; with an &lt;item&gt; a row, its columns (those not null) as the attributes named (comma list).</summary>
        public static XElement List(string root, string item, string names, string sql, params object[] values)
        {
            XElement list = new XElement(root);
            Each(sql, r => list.Add(Attributes(new XElement(item), r, names)), values);
            return list;
        }

        /// <summary>Sets the first columns of a row (those not null) as the attributes named (comma list) of an element.</summary>
        public static XElement Attributes(XElement element, SqlDataReader row, string names)
        {
            string[] name = names.Split(',');
            for (int i = 0; i < name.Length; i++)
            {
                if (!row.IsDBNull(i))
                {
                    element.SetAttributeValue(name[i], row.GetValue(i));
                }
            }
            return element;
        }

        private static T Run<T>(string sql, object[] values, Func<SqlCommand, T> run)
        {
            object[] nameValues = new object[2 * values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                nameValues[2 * i] = "@p" + i;
                nameValues[2 * i + 1] = values[i];
            }
            return DALBaseDataAccessService.Run(CommandType.Text, sql, nameValues, run);
        }
    }
}
