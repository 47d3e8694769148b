/*
 * Builds a suggestion query returning distinct non-null values of one field, aliased as value,
 * sorted by that field and limited to 20 rows, optionally narrowed to values containing a search
 * string. When the field is a foreign key to a table with a Name column, that name is joined in as
 * a second column and the search also matches it.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess.Model;
using Microsoft.Extensions.Primitives;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QuerySuggestFieldValues : QueryFromODataURL
    {

        public QuerySuggestFieldValues(Datamodel model, string eClass, string field, string queryStr = null, IEnumerable<KeyValuePair<string, StringValues>> queryParams = null) : base(model, eClass, queryParams, false)
        {
            Columns.Add(GetField(field, "as value"));
            Sortings.Add(new Sorting() { Field = GetField(field) });
            AddFilters(model, field, queryStr);
            IncludeAccessTypeColumn = false;
            IncludeEClassColumn = false;
            IsDistinct = true;
            DistinctColumn = GetField(field);
            // Set after the base constructor, so it overrides any $top from queryParams.
            Fetch = 20; //limit response can be paged to get more
            Validate();
        }

        private void AddFilters(Datamodel model, string field, string queryStr)
        {
            Filter filter = null;
            if (!string.IsNullOrEmpty(queryStr))
            {
                filter = new Filter(GetField(field), Filter.OP_CONTAINS, queryStr);
            }
            var column = View.Columns.FirstOrDefault(x => x.Name.Equals(field, System.StringComparison.InvariantCultureIgnoreCase));
            if (!string.IsNullOrEmpty(column?.ForeignKeyTo))
            {
                var fkTable = model.FindTable(column.ForeignKeyTo);
                if (fkTable.Columns.ContainsName("Name"))
                {
                    Columns.Add(new Field("fk.name", null, "as name"));
                    // A left join keeps rows whose key has no match in the referenced table, and
                    // the alias fk lets Validate accept the fk.name column.
                    Joins.Add(new Join(fkTable.FullName, "fk", "fk.ID = ent." + field, true));
                    if (!string.IsNullOrEmpty(queryStr))
                    {
                        // The contains filter becomes (field contains q OR fk.name contains q).
                        filter = new Filter(filter, "OR", new Filter(GetField("fk.name"), Filter.OP_CONTAINS, queryStr));
                    }
                }
            }   
            if(filter != null)
            {
                AddFilter(filter, "AND");
            }
            AddFilter(new Filter(GetField(field), Filter.OP_NOT_NULL), "AND");
        }
    }
}
