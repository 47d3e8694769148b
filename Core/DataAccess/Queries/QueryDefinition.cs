/*
 * Holds a query description (view, columns, filters, sortings, joins, paging and output flags)
 * that the Definitions classes fill from their own input. Filters form a tree: leaves compare a
 * Field with a value or value list, and inner nodes join two filters with AND or OR. AddFilter
 * grows that tree by wrapping the current root. GetField resolves names against the view's
 * columns, including dotted paths into a column, and GetValue reformats date values. Validate is
 * called once the definition is complete and throws a user-facing error for a filter, column or
 * sorting field not found in the view or a join.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.Queries
{
    public class QueryDefinition
    {
        public List<Field> Columns { get; set; } = new List<Field>();
        public Datamodel Model { get; set; }
        public Datamodel.View View { get; set; }
        public List<Sorting> Sortings { get; set; } = new List<Sorting>();
        public List<Operation> Operations { get; set; } = new List<Operation>();
        public int Offset { get; set; }
        public int Fetch { get; set; }
        public Filter FilterExpression { get; set; }
        public bool IncludeRedacted { get; set; }
        public bool IncludeClobs { get; set; }
        public bool CamelCasePropertyNames { get; set; } = true;
        public bool IncludeAccessTypeColumn { get; set; } = true;
        public bool IncludeEClassColumn { get; set; } = true;
        public bool IsDistinct { get; set; }
        /// <summary>
        /// Defaults to the id column under the main alias ent.
        /// </summary>
        public Field DistinctColumn { get; set; } = new Field("ent.id");
        public string XRefToID { get; set; }
        public string XRefFromID { get; set; }
        public string XRefType { get; set; }
        public string CustomWhere { get; set; }
        /// <summary>
        /// The private setter means callers add joins to this list but never replace it.
        /// </summary>
        public List<Join> Joins { get; private set; } = new List<Join>();

        public class RowFilter
        {
            public string Field { get; set; }
            public double Min { get; set; }
            public double Max { get; set; }
        }

        /// <summary>
        /// QueryFromJSON fills this straight from the JSON "operations" array, and its fields are
        /// not interpreted here.
        /// </summary>
        public class Operation
        {
            public string Field { get; set; }
            public string Type { get; set; }
            public List<string> Columns { get; set; }
            public List<RowFilter> RowFilters { get; set; }
        }

        public class Field
        {
            /// <summary>
            /// This is the alias of the main view, replaced by the name parsing in the first
            /// constructor for dotted names.
            /// </summary>
            public string TableOrViewAlias { get; } = "ent"; 


            public Field(string name)
            {
                // A name like $Notes.Text gives alias Notes and name Text and marks the field as
                // an associated table. Only the first two dot-separated parts are used.
                if (name.Contains("."))
                {
                    var parts = name.Split('.');
                    TableOrViewAlias = parts[0];
                    Name = parts[1];
                    if (TableOrViewAlias[0] == '$')
                    {
                        IsAssociatedTable = true;
                        TableOrViewAlias = TableOrViewAlias.Substring(1);                        
                    }
                }
                else
                {
                    Name = name;
                }
            }

            public Field(string name, string path, string postfix = "") : this(name)
            {                               
                Path = path;
                // Postfix keeps a leading space, so "as value" becomes " as value" and an empty
                // postfix becomes a single space.
                Postfix = " " + postfix;
            }

            public Field(Datamodel.Column column, string path, string postfix = ""): this(column.Name, path, postfix)
            {
                DbType = column.DbType;
            }

            public DbType DbType { get; set; }
            public string Name { get; }
            public string Path { get; }
            public string Postfix { get; }
            /// <summary>
            /// A field counts as JSON whenever a path into its column is given.
            /// </summary>
            public bool IsJson => !string.IsNullOrEmpty(Path);
            public bool IsAssociatedTable { get; }

            public override string ToString()
            {
                // For alias ent, name Name, no path and an empty postfix this yields "ent.Name. ",
                // the text shown in validation errors.
                return $"{TableOrViewAlias}.{Name}.{Path}{Postfix}";
            }
        }

        public class FieldParameter
        {
            public string Name { get; set; }
            public DbType DbType { get; set; }
        }

        public class Sorting
        {
            public enum Dir { ASC, DESC };

            public Sorting()
            {

            }

            public Field Field { get; set; }
            public Dir Direction { get; set; }
        }


        public class Join
        {
            /// <summary>
            /// Constraint is raw join-condition text such as "fk.ID = ent.Col", and left marks a
            /// left join.
            /// </summary>
            public Join(string tableOrViewName, string alias, string constraint, bool left = false)
            {
                TableOrViewName = tableOrViewName;
                Alias = alias;
                Constraint = constraint;
                Left = left;
            }

            public string TableOrViewName { get; private set; }
            public string Alias { get; private set; }
            public string Constraint { get; private set; }
            public bool Left { get; private set; }
        }

        public class Filter
        {
            public const string OP_EQUALS = "eq";
            public const string OP_NOT_EQUALS = "ne";
            public const string OP_GREATER_THAN = "gt";
            public const string OP_GREATER_THAN_OR_EQUAL = "ge";
            public const string OP_LESS_THAN = "lt";
            public const string OP_LESS_THAN_OR_EQUAL = "le";
            public const string OP_IN = "in";
            public const string OP_NOT_IN = "not_in";
            public const string OP_CONTAINS = "contains";
            public const string OP_STARTS_WITH = "startswith";
            public const string OP_ENDS_WITH = "endswith";
            public const string OP_NOT_NULL = "isnotnull";
            public const string OP_NULL = "isnull";
            public const string OP_NOT_EMPTY = "isnotempty";
            public const string OP_EMPTY = "isempty";

            public const string LROP_AND = "AND";
            public const string LROP_OR = "OR";            

            public Filter(Field field, string op)
            {
                // Leaf filters need a field. The combining constructor leaves Field null, which is
                // how AddFilter tells nodes from leaves.
                Field = field ?? throw new ArgumentException("field cannot be empty");
                Operator = op;
            }

            public Filter(Field field, string op, string value) : this(field, op)
            {
                Value = value;
            }

            public Filter(Field field, string op, List<string> values) : this(field, op)
            {
                Values = values;
            }

            /// <summary>
            /// This is an inner node, where op is a logical operator such as AND or OR joining two
            /// subtrees.
            /// </summary>
            public Filter(Filter left, string op, Filter right)
            {
                Left = left;
                LROperator = op;
                Right = right;
            }

            public Field Field { get; private set; }
            public string Operator { get; private set; }
            public string Value { get; private set; }
            public List<string> Values { get; private set; }
            public Filter Left { get; private set; }
            public string LROperator { get; private set; }
            public Filter Right { get; private set; }
        }

        public void Validate()
        {
            ValidateFieldNames();
        }

        public void AddFilter(Filter filter, string op = "OR")
        {
            // A $-prefixed field names an associated table. When that table inherits from
            // AssociatedRecord and has a master-ID column pointing at this view, it is left-joined
            // under its own name so the filter can refer to it.
            if(filter.Field != null && filter.Field.IsAssociatedTable)
            {
                var table = Model.FindTable(filter.Field.TableOrViewAlias);
                if(table.ClassInheritsFrom == "AssociatedRecord")
                {
                    var masterIDColumn = table.Columns.FirstOrDefault(c => c.ForeignKeyTo == View.Name && c.IsMasterID);
                    if(masterIDColumn != null)
                    {
                        Joins.Add(new Join(table.FullName, filter.Field.TableOrViewAlias,
                            filter.Field.TableOrViewAlias + "." + masterIDColumn.Name + " = ent.ID", true));
                    }
                }
                
            }

            // The first filter becomes the root and later ones wrap it, so adding A, B and C with
            // AND gives ((A AND B) AND C). op defaults to OR, so callers pass AND to narrow
            // results.
            if (FilterExpression == null)
            {
                FilterExpression = filter;
                return;
            }
            
            FilterExpression = new Filter(FilterExpression, op, filter);
        }

        public Field GetField(string field, string postfix = "")
        {                
            // For "Data.address.city", if the view has a column Data, the result is a field on
            // Data with JSON path address.city. Otherwise the whole name is looked up, and an
            // unknown name still yields a field, parsed as alias.name with no DbType, left for
            // Validate to judge.
            if(field.Contains("."))
            {
                var split = field.Split('.');
                var jsonCol = View.Columns.FirstOrDefault(c => c.Name.Equals(split[0], StringComparison.OrdinalIgnoreCase));
                if(jsonCol != null)
                {
                    return new Field(jsonCol, string.Join('.', split.Skip(1)), postfix);
                }                                               
            }
            var col = View.Columns.FirstOrDefault(c => c.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
            if(col != null)
            {
                return new Field(col, null, postfix);
            }
            return new Field(field, null, postfix);
        }

        public string GetValue(Field field, string value)
        {
            var column = View.Columns.FirstOrDefault(c => c.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));

            if (column != null)
            {
                // Date columns are reparsed and written as yyyy-MM-dd HH:mm:ss. An input time of
                // 14:30 is kept as 14:30:00 for DATETIME2 but becomes 00:00:00 for DATE and
                // DATETIME.
                if (column.Type == "DATE" || column.Type == "DATETIME" || column.Type == "DATETIME2")
                {
                    var datetime = DateTime.Parse(value);
                    var format = "yyyy'-'MM'-'dd HH':'mm':'ss";
                    if(column.Type != "DATETIME2")
                    {
                        format = format.Replace("HH':'mm':'ss", "00':'00':'00");
                    }
                    return datetime.ToString(format);
                }
            }

            return value;    
        }

        public string GetValue(Field field, JToken value)
        {
            var column = View.Columns.FirstOrDefault(c => c.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));

            if (column != null)
            {
                if (column.Type == "DATE" || column.Type == "DATETIME" || column.Type == "DATETIME2")
                {
                    // Only tokens already parsed as JSON dates are reformatted, so a date sent as
                    // a plain string falls through to ToString unchanged.
                    if (value.Type == JTokenType.Date)
                    {
                        DateTime datetime = value.Value<DateTime>();
                        var format = "yyyy'-'MM'-'dd HH':'mm':'ss";
                        if (column.Type != "DATETIME2")
                        {
                            format = format.Replace("HH':'mm':'ss", "00':'00':'00");
                        }
                        return datetime.ToString(format);
                    }
                }
            }           

            return value.ToString();

        }

        public Sorting ParseJSONSorting(JObject sorting)
        {
            // A missing direction, or any direction other than desc in any case, gives ascending
            // order.
            var dir = sorting.Value<string>("direction");
            var sort = Sorting.Dir.ASC;
            if (!string.IsNullOrEmpty(dir))
            {
                if (dir.Equals("desc", StringComparison.InvariantCultureIgnoreCase))
                {
                    sort = Sorting.Dir.DESC;
                }
            }
            return new Sorting() { Field = GetField(sorting.Value<string>("field")), Direction = sort };
        }

        public Filter ParseJSONFilter(JObject filter, DatasetQueryScope scope = null)
        {
            var field = GetField(filter.Value<string>("field"));

            // The operator defaults to eq when the JSON has no op.
            var op = "eq";
            
            if (filter["op"] != null)
            {
                op = filter.Value<string>("op");
            }

            // The order of precedence is an "in" lookup (only with a scope), then an explicit
            // "values" list, then a single "value". The first two force the in operator whatever
            // op says.
            if (filter["in"] != null && scope != null)
            {
                op = "in";                
                var values = scope.ProcessArrayLookup(filter["in"].Value<string>());
                return new Filter(field, op, values);
            }

            if (filter["values"] != null)
            {
                op = "in";
                var values = filter["values"].Select(v => v.Value<string>()).Select(v => scope == null? v: scope.ProcessLookup(v)).ToList();
                return new Filter(field, op, values);
            }
            // A missing or JSON-null value leaves val null, giving a filter with a null value.
            var val = filter["value"] == null || filter["value"].Type == JTokenType.Null ? null : filter["value"].ToString();
            if (!string.IsNullOrEmpty(val))
            {
                // With a scope, values starting with $ are lookups. An unresolved lookup yields
                // the special LOOKUP_NULL operator, and a resolved one is replaced by
                // ProcessLookup's result. Other values go through GetValue for date formatting.
                if (scope != null && val[0] == '$')
                {
                    if (scope.LookupEntity(val) == null)
                    { 
                        return new Filter(field, "LOOKUP_NULL");
                    }
                    else
                    {
                        val = scope.ProcessLookup(val);
                    }
                }
                else
                {
                    val = GetValue(field, filter["value"]);
                }
            }                      
            
             
            
            return new Filter(field, op, val);
        }

        private void ValidateFieldNames()
        {
            ValidateFilter(FilterExpression);
            foreach (var column in Columns)
            {
                // Selected columns may sit on a join alias even when their name is not a view
                // column, as with fk.name.
                if (ValidateField(column) == false && IsJoinAlias(column.TableOrViewAlias) == false)
                {
                    throw new UserMessageException(string.Format("The field '{0}' was not found in the view '{1}'.", column, View.Name));
                }
            }
            foreach (var sort in Sortings)
            {
                // Sortings get no join-alias fallback, so they must name a view column.
                if (ValidateField(sort.Field) == false)
                {
                    throw new UserMessageException(string.Format("The field '{0}' was not found in the view '{1}'.", sort.Field, View.Name));
                }
            }
        }

        private void ValidateFilter(Filter filter)
        {
            if (filter == null) return;

            // Inner nodes are recursed into, while leaves are checked like columns and fall back
            // to join aliases.
            if (filter.Left != null || filter.Right != null)
            {
                ValidateFilter(filter.Left);
                ValidateFilter(filter.Right);            
            }
            else
            {
                if (ValidateField(filter.Field) == false)
                {
                    //see if field may match alias
                    if (IsJoinAlias(filter.Field.TableOrViewAlias) == false)
                    {
                        throw new UserMessageException(string.Format("The field '{0}' was not found in the view '{1}'.", filter.Field, View.Name));
                    }
                }
            }
        }

        private bool ValidateField(Field field)
        {
            // The name is matched against the view regardless of alias, so a join-aliased field
            // passes here only if the view also has a column of that name.
            return View.Columns.ContainsName(field.Name)
                && (field.TableOrViewAlias.Equals("ent", StringComparison.InvariantCultureIgnoreCase) || IsJoinAlias(field.TableOrViewAlias));           
        }

        private bool IsJoinAlias(string alias)
        {
            return Joins.Any(j => j.Alias.Equals(alias, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
