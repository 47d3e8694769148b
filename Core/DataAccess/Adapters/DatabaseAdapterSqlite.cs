using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Adapters
{
    public class DatabaseAdapterSqlite : DatabaseAdapter
    {
        public DatabaseAdapterSqlite(string connectionString, Datamodel model, ICurrentUserAccessor currentUserAccessor)
            : base(new SqliteConnection(connectionString), model, currentUserAccessor, new SqlBuilderSqlite(currentUserAccessor, model))
        {
        }

        protected override string ReserveSequenceSql =>
            "UPDATE Core_Sequence SET NextValue = NextValue + @count WHERE ID = @id RETURNING NextValue - @count, Prefix, MinDigits";

        /// <summary>From sqlite_master; an expression column with no declared type counts as NVARCHAR.</summary>
        protected override List<KeyValuePair<string, Datamodel.Column>> LoadCatalogColumns(bool views)
        {
            var columns = new List<KeyValuePair<string, Datamodel.Column>>();
            using (var reader = ExecuteReader(@"SELECT m.name, c.name, c.type, c.""notnull"", c.pk
                FROM sqlite_master m JOIN pragma_table_info(m.name) c
                WHERE m.type = @type ORDER BY m.name, c.cid", "@type", views ? "view" : "table"))
            {
                while (reader.Read())
                {
                    // pk is the column's 1-based position in the primary key and 0 outside it, so
                    // any positive value marks a key column; notnull 0 means the column allows
                    // null.
                    var column = new Datamodel.Column
                    {
                        Name = reader.GetString(1),
                        AllowNull = reader.GetInt64(3) == 0,
                        IsPrimaryKey = reader.GetInt64(4) > 0
                    };
                    var type = reader.GetString(2).ToUpperInvariant();
                    column.SetSqliteType(type.Length == 0 ? "NVARCHAR" : type);
                    columns.Add(new KeyValuePair<string, Datamodel.Column>(reader.GetString(0), column));
                }
            }
            return columns;
        }

        /// <summary>SQLite hands back INTEGER and TEXT, so values are turned into the column's CLR type.</summary>
        protected override object CastValue(object value, Datamodel.Column column, string columnName)
        {
            // The base cast runs first; null values and columns not in the model pass through
            // unchanged. A DateTime is parsed only when stored as text, with the invariant
            // culture, and other ClrTypes are returned as they are.
            value = base.CastValue(value, column, columnName);
            if (column == null || value == null) return value;
            switch (column.ClrType)
            {
                case "bool": return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case "long": return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case "double": return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "decimal": return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                case "DateTime": return value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : value;
                default: return value;
            }
        }
    }
}
