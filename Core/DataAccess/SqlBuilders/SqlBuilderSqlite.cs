/*
 * Supplies the SQLite forms of the statements the shared SqlBuilder assembles: LIMIT/OFFSET
 * paging, json_extract reads, IFNULL defaults, booleans as 1 and 0, and copies of deleted rows
 * into tables prefixed _Audit_ with UTC stamps.
 */
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.SqlBuilders
{
    public class SqlBuilderSqlite : SqlBuilder
    {
        public SqlBuilderSqlite(ICurrentUserAccessor currentUserAccessor, Datamodel model) : base(currentUserAccessor, model)
        {
        }

        /// <summary>BIT columns hold 0 and 1, and SQLite does not read 'true'/'false' as those numbers.</summary>
        public override string GetValue(QueryDefinition.Field field, string value) =>
            field.DbType == System.Data.DbType.Boolean && bool.TryParse(value, out var b) ? (b ? "1" : "0") : value;

        /// <summary>
        /// SQLite accepts OFFSET only after LIMIT, and LIMIT -1 means no limit, so fetch 0 with
        /// offset 10 gives "LIMIT -1 OFFSET 10".
        /// </summary>
        protected override string GeneratePaging(int fetch, int offset) =>
            $"LIMIT {(fetch > 0 ? fetch : -1)} OFFSET {offset}";

        protected override string ReplaceJSON(QueryDefinition.Field field) =>
            $"json_extract({field.TableOrViewAlias}.{field.Name}, '$.{field.Path.Replace("'", "''")}')";

        protected override string ReplaceNull(string field, string replacementValue, bool isString = true) =>
            $"IFNULL({field}, {(isString ? "'" + replacementValue.Replace("'", "''") + "'" : replacementValue)})";

        /// <summary>
        /// %f writes seconds with milliseconds, and 'now' is UTC in SQLite, so both stamps are UTC
        /// like the SQL Server ones.
        /// </summary>
        protected override string InsertDeleteAuditEvent(string tableName, string columns) =>
            CopyDeletedRowToAudit("_Audit_" + tableName, tableName, tableName, columns, "strftime('%Y-%m-%d %H:%M:%f', 'now')", "date('now')");
    }
}
