using System.Linq;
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

        protected override string GeneratePaging(int fetch, int offset) =>
            $"LIMIT {(fetch > 0 ? fetch : -1)} OFFSET {offset}";

        protected override string ReplaceJSON(QueryDefinition.Field field) =>
            $"json_extract({field.TableOrViewAlias}.{field.Name}, '$.{field.Path.Replace("'", "''")}')";

        protected override string ReplaceNull(string field, string replacementValue, bool isString = true) =>
            $"IFNULL({field}, {(isString ? "'" + replacementValue.Replace("'", "''") + "'" : replacementValue)})";

        /// <summary>
        /// Copies the row about to be deleted into its audit table with operation 'D', recording
        /// who deleted it and when in the Modified columns where the table has them.
        /// </summary>
        protected override string InsertDeleteAuditEvent(string tableName, string columns)
        {
            var updateable = _model.Tables.First(t => t.FullName == tableName).IsUpdateable;
            return $"INSERT INTO _Audit_{tableName} (AuditOp, {columns}{(updateable ? ", ModifiedBy, ModifiedUtc, ModifiedDate" : "")}) " +
                   $"SELECT 'D', {columns}{(updateable ? ", @DeletedBy, strftime('%Y-%m-%d %H:%M:%f', 'now'), date('now')" : "")} FROM {tableName} WHERE ID = @DeleteID";
        }
    }
}
