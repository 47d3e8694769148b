/*
 * Turns a QueryDefinition into SQL text plus a parameter list, and builds row deletes with an
 * optional audit copy; subclasses supply the dialect pieces such as paging, JSON access and the
 * audit insert. GenerateResult and GenerateCount first store the query, the parameter list and the
 * parameter mode in fields, which the private helpers and WhereBuilder then read and append to.
 * Every query is wrapped in CTEs that apply row-level access rules from RlsBuilder, so rows with
 * no matching rule are dropped unless the query asks for redacted rows. Parameters are either
 * name/value pairs or bare values referenced by {n} placeholders.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Model;
using System.Text;
using Newtonsoft.Json;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.SqlBuilders
{
    public abstract class SqlBuilder
    {
        protected readonly ICurrentUserAccessor _currentUserAccessor;
        protected readonly Datamodel _model;
        protected bool _useIndexedParameters;
        /// <summary>
        /// _query, _parameters and _useIndexedParameters are overwritten at the start of each
        /// GenerateResult or GenerateCount call and read by the private helpers, so one instance
        /// builds one query at a time.
        /// </summary>
        protected QueryDefinition _query;
        protected List<object> _parameters;

        protected SqlBuilder(ICurrentUserAccessor currentUserAccessor, Datamodel model)
        {
            _currentUserAccessor = currentUserAccessor;
            _model = model;
        }

        /// <summary>
        /// Receives the rows to fetch and to skip; GenerateResult calls it only when one of them is
        /// non-zero, and always after an ORDER BY.
        /// </summary>
        protected abstract string GeneratePaging(int fetch, int offset);
        protected abstract string ReplaceJSON(QueryDefinition.Field field);
        protected abstract string ReplaceNull(string field, string replacementValue, bool isString = true);
        /// <summary>
        /// Receives the table's full name and its columns without the Modified ones; GenerateDelete
        /// places the returned statement before the DELETE.
        /// </summary>
        protected abstract string InsertDeleteAuditEvent(string tableName, string columns);

        /// <summary>
        /// For InsertDeleteAuditEvent: copies the row about to be deleted into its audit table with
        /// operation 'D', recording who deleted it (@DeletedBy) and when in the Modified columns
        /// where the table has them. The dialect gives the table names and its now and today.
        /// </summary>
        protected string CopyDeletedRowToAudit(string auditTable, string sourceTable, string tableName, string columns, string utcNow, string today)
        {
            // First throws InvalidOperationException when tableName is not in the model. Example,
            // updateable, columns ID, Name: INSERT INTO audit (AuditOp, ID, Name, ModifiedBy,
            // ModifiedUtc, ModifiedDate) SELECT 'D', ID, Name, @DeletedBy, now, today FROM source
            // WHERE ID = @DeleteID.
            var updateable = _model.Tables.First(t => t.FullName == tableName).IsUpdateable;
            return $"INSERT INTO {auditTable} (AuditOp, {columns}{(updateable ? ", ModifiedBy, ModifiedUtc, ModifiedDate" : "")}) " +
                   $"SELECT 'D', {columns}{(updateable ? $", @DeletedBy, {utcNow}, {today}" : "")} FROM {sourceTable} WHERE ID = @DeleteID";
        }


        /// <summary>
        /// JSON fields are rendered by the dialect, others as alias.name, and Postfix follows in
        /// both cases; WhereBuilder renders every filter field through this.
        /// </summary>
        public string GetField(QueryDefinition.Field field)
        {
            if (field.IsJson)
                return ReplaceJSON(field) + field.Postfix;
            return $"{field.TableOrViewAlias}.{field.Name}{field.Postfix}";
        }

        public virtual string GetValue(QueryDefinition.Field field, string value)
        {
            return value;
        }

        /// <summary>
        /// Counts matching rows, or distinct values of DistinctColumn when IsDistinct, under the
        /// same access rules, joins and filters as GenerateResult but without sorting or paging. A
        /// passed parameter list is appended to in place.
        /// </summary>
        public (string sql, List<object> parameters) GenerateCount(QueryDefinition query, List<object> parameters = null, bool useIndexedParameters = false)
        {
            _query = query;
            _parameters = parameters ?? new List<object>();
            _useIndexedParameters = useIndexedParameters;

            var select = $"SELECT COUNT({(_query.IsDistinct ? "DISTINCT " : "")}{GetField(_query.DistinctColumn)})";
            var sql = GenerateFromJoinWhere(select, false);

            return (sql, _parameters);
        }

        public (string sql, List<object> parameters) GenerateDelete(object id, string entityClass)
        {
            var table = _model.FindTable(entityClass);

            var sql = new StringBuilder();
            if (table.DoAudit)
            {
                //Insert audit delete event
                var columns = string.Join(", ", table.Columns.Where(c => !c.Name.StartsWith("Modified")).Select(c => c.Name));
                // columns holds every column not starting with Modified, since
                // CopyDeletedRowToAudit supplies those values itself; ID, Name, ModifiedBy becomes
                // ID, Name.
                sql.AppendLine(InsertDeleteAuditEvent(table.FullName, columns));
                // Each statement ends with a literal SQL_STATEMENT_SEPARATOR line, not a
                // semicolon.
                sql.AppendLine("SQL_STATEMENT_SEPARATOR");
            }
            sql.AppendLine($"DELETE FROM {table.FullName} WHERE id = @DeleteID");
            sql.AppendLine("SQL_STATEMENT_SEPARATOR");

            var command = sql.ToString();

            var parameters = new List<object>();
            parameters.Add("@DeletedBy");
            parameters.Add(_currentUserAccessor.CurrentUser.ID);
            parameters.Add("@DeleteID");
            parameters.Add(id);

            return (command, parameters);
        }

        public (string sql, List<object> parameters) GenerateResult(QueryDefinition query, List<object> parameters = null, bool useIndexedParameters = false)
        {

            _query = query;
            _parameters = parameters ?? new List<object>();
            _useIndexedParameters = useIndexedParameters;
            string selectClause;

            //Create SQL
            selectClause = GenerateSelect();
            var sql = GenerateFromJoinWhere(selectClause, !_query.IsDistinct);
            var fullSql = new StringBuilder();
            fullSql.Append(sql);

            //Append Sorting
            if (_query.Sortings.Any())
                fullSql.AppendLine(GenerateOrderBy());

            //Append Paging
            if (_query.Offset != 0 || _query.Fetch != 0)
            {
                // Paging always follows an ORDER BY; without sortings ORDER BY 1 orders by the
                // first select column. Fetch 20 with Offset 0 is paged; both zero leave the result
                // unpaged.
                if (!_query.Sortings.Any())
                    fullSql.AppendLine("ORDER BY 1");
                fullSql.AppendLine(GeneratePaging());
            }

            return (fullSql.ToString(), _parameters);
        }

        private string GeneratePaging()
        {
            return GeneratePaging(_query.Fetch, _query.Offset);
        }

        private string GenerateWhereClause()
        {
            // Shares _parameters and the parameter mode with this builder, so filter placeholders
            // continue the numbering of entries already in the list.
            var builder = new WhereBuilder(_query.FilterExpression, _parameters, _useIndexedParameters, this);
            return builder.GetSql();
        }

        private string GenerateOrderBy()
        {
            var sql = string.Join(", ", _query.Sortings.Select(x => GetField(x.Field) + (x.Direction == QueryDefinition.Sorting.Dir.DESC ? " DESC" : "")));
            if (string.IsNullOrEmpty(sql))
                sql = "1";
            return "ORDER BY " + sql;
        }

        private string GenerateSelect()
        {
            string sql = null;
            if (_query.Columns.Any())
            {
                sql = string.Join(", ", _query.Columns.Select(GetField));
            }
            else
            {
                List<Datamodel.Column> queryColumns = _query.View.Columns;

                if (_query.IncludeRedacted)
                {
                    // With redacted rows included, columns not marked IsAlwaysVisible become NULL
                    // unless the row, matched on the view's first column, has an access type other
                    // than None.
                    sql = string.Join(", ", queryColumns.Select(x => x.IsAlwaysVisible ?
                                                                $"ent.{x.Name}" :
                                                                $"CASE WHEN EXISTS(SELECT * FROM accessTypes at WHERE at.ID = ent.{queryColumns.First().Name} AND at.accessType <> 'None') THEN ent.{x.Name} ELSE NULL END AS {x.Name}"));
                }
                else
                {
                    sql = string.Join(", ", queryColumns.Select(x => $"ent.{x.Name}"));
                }
            }

            if (_query.IncludeEClassColumn)
            {
                sql = $"'{_query.View.Name}' AS EClass, " + sql;
            }

            // DISTINCT is prefixed last so it stays directly after SELECT, as in SELECT DISTINCT
            // 'V' AS EClass, ent.A.
            if (_query.IsDistinct)
                sql = "DISTINCT " + sql;

            return "SELECT " + sql;
        }

        private string GenerateFrom()
        {
            return "FROM " + _query.View.FullName + " ent";
        }

        /// <summary>
        /// Builds CTEs: acl (rule sources), ent (filtered view rows), accessTypes (per-row access),
        /// then the caller's SELECT over ent plus, unless it counts or is distinct, each row's AccessType.
        /// </summary>
        private string GenerateFromJoinWhere(string select, bool withAccessType = true)
        {
            var sql = new StringBuilder();

            // Apply ACL
            var rlsBuilder = new RlsBuilder(_query, _parameters, _model, _currentUserAccessor.CurrentUser);
            sql.AppendLine("WITH acl AS (");
            sql.AppendLine(string.Join(" UNION ", rlsBuilder.GetACL()));
            sql.AppendLine("), ent AS (");

            // The ent CTE holds the view rows after joins and filters; accessTypes and the outer
            // SELECT read from it.
            sql.AppendLine("SELECT ent.*");
            sql.AppendLine(GenerateFrom());
            var xrefSql = new StringBuilder();

            // From
            if (!string.IsNullOrEmpty(_query.XRefFromID))
            {
                sql.AppendLine("JOIN Core_XRef AS xref ON xref.ToID = ent.ID");
                xrefSql.Append("xref.FromID = ");
                AddParameter("XRefFromID", _query.XRefFromID, xrefSql, DbType.AnsiString);
            }

            // To; beside a from-ID it joins a second cross reference under its own alias
            if (!string.IsNullOrEmpty(_query.XRefToID))
            {
                // Starting from an empty named list, both IDs give xref.FromID = @XRefFromID0 AND
                // xrefTo.ToID = @XRefToID1.
                var alias = xrefSql.Length > 0 ? "xrefTo" : "xref";
                sql.AppendLine($"JOIN Core_XRef AS {alias} ON {alias}.FromID = ent.ID");
                xrefSql.Append((xrefSql.Length > 0 ? " AND " : "") + $"{alias}.ToID = ");
                AddParameter("XRefToID", _query.XRefToID, xrefSql, DbType.AnsiString);
            }

            // Type (of the first joined cross reference); alone, any cross reference of the row
            if (!string.IsNullOrEmpty(_query.XRefType))
            {
                if (xrefSql.Length == 0)
                    sql.AppendLine("JOIN Core_XRef AS xref ON xref.FromID = ent.ID OR xref.ToID = ent.ID");
                xrefSql.Append((xrefSql.Length > 0 ? " AND " : "") + "xref.Type = ");
                AddParameter("XRefType", _query.XRefType, xrefSql, DbType.AnsiString);
            }

            var customJoin = GenerateCustomJoin();
            if (!string.IsNullOrEmpty(customJoin))
                sql.AppendLine(customJoin);

            // Where              
            string filterSql = null;
            if (_query.FilterExpression != null)
            {
                filterSql = GenerateWhereClause();
            }

            // Filter, cross-reference and custom conditions are ANDed and empty ones skipped;
            // CustomWhere is inserted as raw SQL.
            var wheres = new List<string> { filterSql, xrefSql.ToString(), _query.CustomWhere };
            if (wheres.Any(x => !string.IsNullOrEmpty(x)))
                sql.AppendLine("WHERE " + string.Join(" AND ", wheres.Where(x => !string.IsNullOrEmpty(x))));

            var idColumn = _query.View.Columns
                .FirstOrDefault(c => c.Name.ToUpperInvariant() == "ID" || true).Name;

            // accessTypes pairs every ACL row with every ent row and keeps pairs meeting any RLS
            // condition, so one row can appear with several access types.
            sql.AppendLine($"), accessTypes AS (SELECT acl.AccessType, ent.{idColumn} AS ID FROM acl,");
            if (!string.IsNullOrEmpty(rlsBuilder.GetRefJoin()))
            {
                sql.AppendLine("(ent " + rlsBuilder.GetRefJoin() + ")");
            }
            else
            {
                sql.AppendLine("ent");
            }
            // Each condition is parenthesised before joining with OR: c1 and c2 give WHERE (c1) OR
            // (c2).
            sql.AppendLine("WHERE (" + string.Join(") OR (", rlsBuilder.GetConditions()) + ")");
            sql.AppendLine(")");

            sql.AppendLine(select);
            if (withAccessType)
            {
                sql.AppendLine(",");
                // Write outranks Read; None only when no rule matched the row.
                sql.AppendLine("CASE " +
                    $" WHEN EXISTS(SELECT * FROM accessTypes at WHERE at.ID = ent.{idColumn} AND at.AccessType = 'Write') THEN 'Write'" +
                    $" WHEN EXISTS(SELECT * FROM accessTypes at WHERE at.ID = ent.{idColumn} AND at.AccessType = 'Read') THEN 'Read'" +
                    " ELSE 'None'" +
                    " END AS AccessType");
            }
            sql.AppendLine("FROM ent");

            var whereAdded = false;
            // With custom joins, the joins and the same WHERE text are repeated on the outer
            // query; that text reuses placeholders already added, so no parameters are added
            // twice.
            if (!string.IsNullOrEmpty(customJoin))
            {
                sql.AppendLine(customJoin);
                if (wheres.Any(x => !string.IsNullOrEmpty(x)))
                {
                    whereAdded = true;
                    sql.AppendLine("WHERE " + string.Join(" AND ", wheres.Where(x => !string.IsNullOrEmpty(x))));
                }
            }

            if (!_query.IncludeRedacted)
            {
                // whereAdded chooses AND or WHERE so the access check extends any repeated WHERE;
                // without IncludeRedacted only rows with an access type other than None remain.
                sql.AppendLine(whereAdded ? "AND" : "WHERE");
                sql.Append($"EXISTS(SELECT * FROM accessTypes at WHERE at.ID = ent.{idColumn} AND at.AccessType <> 'None')");
            }

            return sql.ToString();
        }

        /// <summary>
        /// Returns one JOIN line per custom join, prefixed LEFT for left joins, or an empty string
        /// when there are none; table, alias and constraint are inserted as given.
        /// </summary>
        private string GenerateCustomJoin()
        {
            var sql = new StringBuilder();
            if (_query.Joins.Any())
            {
                foreach (var j in _query.Joins)
                {
                    var vJoin = "JOIN " + j.TableOrViewName + " AS " + j.Alias + " ON " + j.Constraint;
                    if (j.Left)
                        vJoin = "LEFT " + vJoin;
                    sql.AppendLine(vJoin);
                }
            }
            return sql.ToString();
        }

        private void AddParameter(string name, string value, StringBuilder sql, DbType dbType)
        {
            var index = _parameters.Count;
            if (_useIndexedParameters)
            {
                sql.Append("{" + index + "}");
            }
            else
            {
                if (index > 0)
                    index = index / 2;
                sql.Append(string.Format("@{0}{1}", name, index));
                _parameters.Add(new QueryDefinition.FieldParameter
                {
                    Name = string.Format("@{0}{1}", name, index),
                    DbType = dbType
                });
            }
            _parameters.Add(value);
        }

    }
}
