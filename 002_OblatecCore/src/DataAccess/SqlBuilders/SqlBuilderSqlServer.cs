using System.Linq;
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

        protected override string GeneratePaging(int fetch, int offset) =>
            $"OFFSET {offset} ROWS" + (fetch > 0 ? $" FETCH NEXT {fetch} ROWS ONLY" : "");

        protected override string ReplaceJSON(QueryDefinition.Field field) =>
            $"JSON_VALUE({field.TableOrViewAlias}.{field.Name}, '$.{field.Path.Replace("'", "''")}')";

        protected override string ReplaceNull(string field, string replacementValue, bool isString = true) =>
            $"ISNULL({field}, {(isString ? "'" + replacementValue.Replace("'", "''") + "'" : replacementValue)})";

        /// <summary>
        /// Copies the row about to be deleted into its audit table with operation 'D', recording
        /// who deleted it and when in the Modified columns where the table has them.
        /// </summary>
        protected override string InsertDeleteAuditEvent(string tableName, string columns)
        {
            var updateable = _model.Tables.First(t => t.FullName == tableName).IsUpdateable;
            return $"INSERT INTO Audit.{tableName} (AuditOp, {columns}{(updateable ? ", ModifiedBy, ModifiedUtc, ModifiedDate" : "")}) " +
                   $"SELECT 'D', {columns}{(updateable ? ", @DeletedBy, SYSUTCDATETIME(), CAST(SYSUTCDATETIME() AS DATE)" : "")} FROM dbo.{tableName} WHERE ID = @DeleteID";
        }
    }
}
