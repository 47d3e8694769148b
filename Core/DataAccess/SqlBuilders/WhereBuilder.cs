/*
 * Turns a QueryDefinition filter tree into SQL condition text, appending each compared value to a
 * parameter list. The constructor does all the work, walking the tree recursively: a node with a
 * Left child becomes a parenthesised pair joined by its LROperator, and leaves are rendered by
 * operator. Field text and value conversion go through the owning SqlBuilder when one is given;
 * otherwise fields become alias.name and values pass unchanged. Placeholders follow the same
 * indexed or named-pair scheme as SqlBuilder, continuing whatever the shared list already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Core.DataAccess.SqlBuilders
{
    public class WhereBuilder
    {
        private readonly QueryDefinition.Filter _filterExpression;
        private readonly SqlBuilder _sqlBuilder;
        private readonly List<object> _parameters;
        private readonly bool _useIndexedParameters;
        private string _sql;

        /// <summary>
        /// A passed list is appended to in place, so the caller sees the new parameters; GetSql and
        /// GetParameters only return what was computed here.
        /// </summary>
        public WhereBuilder(QueryDefinition.Filter filterExpression, List<object> parameters = null, bool useIndexedParameters = false, SqlBuilder sqlBuilder = null)
        {
            _filterExpression = filterExpression;
            _sqlBuilder = sqlBuilder;
            _useIndexedParameters = useIndexedParameters;
            _parameters = parameters ?? new List<object>();
            Generate();
        }


        public string GetSql()
        {
            return _sql;
        }

        public List<object> GetParameters()
        {
            return _parameters;
        }


        private void Generate()
        {
            var sql = new StringBuilder();
            _sql = RecursiveGenerate(_filterExpression, sql).ToString();
        }

        private StringBuilder RecursiveGenerate(QueryDefinition.Filter filter, StringBuilder sql)
        {
            // A null node contributes nothing, so a null root gives an empty string.
            if (filter == null)
                return sql;

            // Any node with Left is a combinator and its Operator is ignored; LROperator is
            // inserted verbatim. From an empty named list, a eq 1 and b gt 2 with and give (x.a =
            // @a_0 and x.b > @b_1).
            if (filter.Left != null)
            {
                sql.Append("(");
                RecursiveGenerate(filter.Left, sql);
                sql.Append(" " + filter.LROperator + " ");
                RecursiveGenerate(filter.Right, sql);
                sql.Append(")");
            }
            else
            {
                // Operator names are matched exactly and case-sensitively; contains and
                // substringof share one rendering, and any unknown name throws.
                switch (filter.Operator)
                {
                    case "eq":
                        AddWhereEquals(filter, sql); break;

                    case "ne":
                        AddWhereNotEquals(filter, sql); break;

                    case "in":
                        AddWhereIn(filter, sql); break;

                    case "not_in":
                        AddWhereNotIn(filter, sql); break;

                    case "startswith":
                        AddWhereStartsWith(filter, sql); break;

                    case "contains":
                    case "substringof":
                        AddWhereContains(filter, sql); break;

                    case "doesnotcontain":
                        AddWhereDoesNotContain(filter, sql); break;

                    case "endswith":
                        AddWhereEndsWith(filter, sql); break;

                    case "gt":
                        AddWhereOp(filter, sql, ">"); break;

                    case "ge":
                        AddWhereOp(filter, sql, ">="); break;

                    case "lt":
                        AddWhereOp(filter, sql, "<"); break;

                    case "le":
                        AddWhereOp(filter, sql, "<="); break;

                    case "isnull":
                        AddIsNull(filter, sql); break;

                    case "isnotnull":
                        sql.Append(GetField(filter.Field) + " IS NOT NULL"); break;
                    // isempty and isnotempty compare with the empty string, so NULL fields match
                    // neither.
                    case "isempty":
                        sql.Append(GetField(filter.Field) + " = ''"); break;
                    case "isnotempty":
                        sql.Append(GetField(filter.Field) + " <> ''"); break;
                    case "LOOKUP_NULL":
                        sql.Append("0=1"); break;
                    default:
                        throw new Exception("The filter operation " + filter.Operator + " is not supported.");
                }
            }

            return sql;
        }

        private void AddIsNull(QueryDefinition.Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " IS NULL");
        }


        private void AddWhereOp(QueryDefinition.Filter filter, StringBuilder sql, string op)
        {
            // ge with 5 on field Age gives x.Age >= @Age_0 from an empty named list; a null value
            // is still bound as a parameter.
            sql.Append(GetField(filter.Field) + " " + op + " ");
            AddParameter(filter.Field, filter.Value, sql);
        }

        private void AddWhereIn(QueryDefinition.Filter filter, StringBuilder sql)
        {
            // An empty list matches nothing.
            if (!filter.Values.Any())
            {
                sql.Append("0=1");
                return;
            }

            // Nulls are removed and duplicates dropped before binding: A, null, A on Status gives
            // (x.Status IN (@Status0_0) OR x.Status IS NULL) from an empty named list.
            var values = filter.Values.Where(v => v != null).Distinct().ToList();

            // Bracketed, so an OR IS NULL below stays inside this filter.
            sql.Append("(");
            // Only include IN when there are values
            if (values.Count > 0)
            {
                sql.Append(GetField(filter.Field) + " IN (");

                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                        sql.Append(", ");
                    // Loop index goes into the name between field name and parameter position, e.g.
                    // @Status0_2 then @Status1_3 after existing entries.
                    AddParameter(filter.Field, values[i], sql, i.ToString());
                }

                sql.Append(")");
            }

            // Include NULL when included in values collection
            if (filter.Values.Contains(null))
            {
                // With only nulls the result is (field IS NULL).
                if (values.Count > 0)
                    sql.Append(" OR ");
                AddIsNull(filter, sql);
            }
            sql.Append(")");
        }

        private void AddWhereNotIn(QueryDefinition.Filter filter, StringBuilder sql)
        {
            // An empty list matches every row.
            if (!filter.Values.Any())
            {
                sql.Append("1=1");
                return;
            }

            // As in AddWhereIn, nulls are split out: NOT IN with a NULL element never matches, so
            // a null in the list becomes IS NOT NULL.
            var values = filter.Values.Where(v => v != null).ToList();

            // Non-null values are bound without removing duplicates; a list of only nulls gives
            // (field IS NOT NULL).
            sql.Append("(");
            if (values.Count > 0)
            {
                sql.Append(GetField(filter.Field) + " NOT IN (");

                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                        sql.Append(", ");
                    AddParameter(filter.Field, values[i], sql, i.ToString());
                }

                sql.Append(")");
            }

            if (filter.Values.Contains(null))
            {
                if (values.Count > 0)
                    sql.Append(" AND ");
                sql.Append(GetField(filter.Field) + " IS NOT NULL");
            }
            sql.Append(")");
        }

        private void AddWhereStartsWith(QueryDefinition.Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " LIKE ");
            // Ab becomes the pattern Ab%; a null value leaves just %, which matches any non-null
            // text.
            AddParameter(filter.Field, filter.Value + "%", sql);
        }

        private void AddWhereContains(QueryDefinition.Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " LIKE ");
            // Both ends get %, so Ab becomes %Ab%.
            AddParameter(filter.Field, "%" + filter.Value + "%", sql);
        }

        private void AddWhereDoesNotContain(QueryDefinition.Filter filter, StringBuilder sql)
        {
            // Rows whose field is NULL do not satisfy NOT LIKE and are excluded.
            sql.Append(GetField(filter.Field) + " NOT LIKE ");
            AddParameter(filter.Field, "%" + filter.Value + "%", sql);
        }

        private void AddWhereEndsWith(QueryDefinition.Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " LIKE ");
            AddParameter(filter.Field, "%" + filter.Value, sql);
        }

        private void AddWhereEquals(QueryDefinition.Filter filter, StringBuilder sql)
        {
            // Equality with NULL never matches in SQL, so a null value is turned into IS NULL (and
            // not-equal into IS NOT NULL). The comparison operators have no such handling.
            if (filter.Value == null)
            {
                sql.Append(GetField(filter.Field) + " IS NULL");
                return;
            }
            sql.Append(GetField(filter.Field) + " = ");
            AddParameter(filter.Field, filter.Value, sql);
        }

        private void AddWhereNotEquals(QueryDefinition.Filter filter, StringBuilder sql)
        {
            if (filter.Value == null)
            {
                sql.Append(GetField(filter.Field) + " IS NOT NULL");
                return;
            }
            sql.Append(GetField(filter.Field) + " <> ");
            AddParameter(filter.Field, filter.Value, sql);
        }

        /// <summary>
        /// In indexed mode {n} is the value's position in the list and no descriptor is added. In
        /// named mode a FieldParameter with the field's DbType precedes the value, so count/2
        /// numbers it and additionalIndex sits between name and number. Values go through GetValue,
        /// unlike those of SqlBuilder's own AddParameter.
        /// </summary>
        private void AddParameter(QueryDefinition.Field field, string value, StringBuilder sql, string additionalIndex = "")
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
                sql.Append($"@{field.Name}{additionalIndex}_{index}");
                _parameters.Add(new QueryDefinition.FieldParameter
                {
                    Name = $"@{field.Name}{additionalIndex}_{index}",
                    DbType = field.DbType
                });
            }

            _parameters.Add(GetValue(field, value));
        }

        private string GetField(QueryDefinition.Field field)
        {
            // Without a SqlBuilder neither JSON handling nor Postfix applies; the fallback also
            // covers a null result from the builder.
            return _sqlBuilder?.GetField(field) ?? $"{field.TableOrViewAlias}.{field.Name}";
        }

        private string GetValue(QueryDefinition.Field field, string value)
        {
            // A null result from the builder falls back to the original value.
            return _sqlBuilder?.GetValue(field, value) ?? value;
        }
    }
}
