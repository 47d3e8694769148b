/*
 * Connects the shared adapter logic to SQL Server: a SqlConnection with the SQL Server builder, ID
 * blocks reserved through UPDATE with OUTPUT, and a catalogue read from INFORMATION_SCHEMA whose
 * rows the base class groups into tables and views.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Adapters
{
    public class DatabaseAdapterSqlServer : DatabaseAdapter
    {
        public DatabaseAdapterSqlServer(string connectionString, Datamodel model, ICurrentUserAccessor currentUserAccessor)
            : base(new SqlConnection(connectionString), model, currentUserAccessor, new SqlBuilderSqlServer(currentUserAccessor, model))
        {
        }

        protected override string ReserveSequenceSql =>
            "UPDATE Core_Sequence SET NextValue = NextValue + @count OUTPUT DELETED.NextValue, INSERTED.Prefix, INSERTED.MinDigits WHERE ID = @id";

        /// <summary>From INFORMATION_SCHEMA, schema dbo only (audit tables live in schema Audit).</summary>
        protected override List<KeyValuePair<string, Datamodel.Column>> LoadCatalogColumns(bool views)
        {
            var columns = new List<KeyValuePair<string, Datamodel.Column>>();
            // The join on TABLES filters by @type; the LEFT JOIN on primary-key constraint columns
            // yields 1 for key columns and 0 otherwise. Ordering by name and ordinal keeps each
            // object's columns together, in position order, for the base's grouping.
            using (var reader = ExecuteReader(@"SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH, c.IS_NULLABLE,
                       CASE WHEN k.COLUMN_NAME IS NULL THEN 0 ELSE 1 END
                  FROM INFORMATION_SCHEMA.COLUMNS c
                  JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
                  LEFT JOIN (SELECT ku.TABLE_SCHEMA, ku.TABLE_NAME, ku.COLUMN_NAME
                               FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                               JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ku ON ku.CONSTRAINT_NAME = tc.CONSTRAINT_NAME AND ku.TABLE_SCHEMA = tc.TABLE_SCHEMA
                              WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY') k
                         ON k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME
                 WHERE c.TABLE_SCHEMA = 'dbo' AND t.TABLE_TYPE = @type
              ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION", "@type", views ? "VIEW" : "BASE TABLE"))
            {
                while (reader.Read())
                {
                    // CHARACTER_MAXIMUM_LENGTH is null for non-character types, leaving Size null,
                    // and -1 for max types: nvarchar(max) becomes "MAX", nvarchar(50) becomes
                    // "50".
                    var column = new Datamodel.Column
                    {
                        Name = reader.GetString(1),
                        AllowNull = reader.GetString(4) == "YES",
                        IsPrimaryKey = reader.GetInt32(5) == 1,
                        Size = reader.IsDBNull(3) ? null : reader.GetInt32(3) == -1 ? "MAX" : reader.GetInt32(3).ToString()
                    };
                    column.SetSqlServerType(reader.GetString(2).ToUpperInvariant());
                    columns.Add(new KeyValuePair<string, Datamodel.Column>(reader.GetString(0), column));
                }
            }
            return columns;
        }
    }
}
