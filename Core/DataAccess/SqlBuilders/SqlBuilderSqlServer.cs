/*
 * Supplies the SQL Server forms of the statements the shared SqlBuilder assembles: OFFSET/FETCH
 * paging, JSON_VALUE reads, ISNULL defaults, and copies of deleted rows from dbo into the Audit
 * schema with UTC stamps.
 */
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.SqlBuilders
{
    public class SqlBuilderSqlServer : SqlBuilder
    {
        public SqlBuilderSqlServer(ICurrentUserAccessor currentUserAccessor, Datamodel model) : base(currentUserAccessor, model)
        {
        }

        /// <summary>
        /// FETCH is only allowed after OFFSET, so OFFSET is always written. Fetch 20 with offset 40
        /// gives "OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY", and a fetch of 0 or less drops FETCH.
        /// </summary>
        protected override string GeneratePaging(int fetch, int offset) =>
            $"OFFSET {offset} ROWS" + (fetch > 0 ? $" FETCH NEXT {fetch} ROWS ONLY" : "");

        protected override string ReplaceJSON(QueryDefinition.Field field) =>
            $"JSON_VALUE({field.TableOrViewAlias}.{field.Name}, '$.{field.Path.Replace("'", "''")}')";

        protected override string ReplaceNull(string field, string replacementValue, bool isString = true) =>
            $"ISNULL({field}, {(isString ? "'" + replacementValue.Replace("'", "''") + "'" : replacementValue)})";

        protected override string InsertDeleteAuditEvent(string tableName, string columns) =>
            CopyDeletedRowToAudit("Audit." + tableName, "dbo." + tableName, tableName, columns, "SYSUTCDATETIME()", "CAST(SYSUTCDATETIME() AS DATE)");
    }
}
