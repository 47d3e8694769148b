/*
 * Turns a JSON request body into a query on one table or view. Each entry of "filters" is parsed
 * and ANDed onto the filter, "fetch" and "offset" set paging, "sortings" and "operations" are
 * copied over, and "select" lists the columns. When columns are selected, the Version column of an
 * updateable table and the view's ID column are added if absent. Field names are checked at the
 * end, so an unknown name throws a user-facing error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QueryFromJSON : QueryDefinition
    {
        public QueryFromJSON(Datamodel model, string tableOrViewName, JObject json, DatasetQueryScope scope)            
        {
            Model = model;
            View = model.FindView(tableOrViewName);
            IncludeEClassColumn = true;
            IncludeAccessTypeColumn = true;
            IncludeClobs = true;
            // A null json gives a query with no filter, paging, sorting or column list.
            if (json != null && json.TryGetValue("filters", out JToken filters))
            {
                foreach (JObject filter in filters)
                {
                    AddFilter(ParseJSONFilter(filter, scope), "AND");
                }
            }
            if (json?["fetch"] != null)
            {
                Fetch = json["fetch"].Value<int>();
            }
            if (json?["offset"] != null)
            {
                Offset = json["offset"].Value<int>();
            }
            if (json?["sortings"] != null)
            {
                foreach (JObject sorting in json["sortings"])
                {
                    Sortings.Add(ParseJSONSorting(sorting));
                }
            }
            if (json?["operations"] != null)
            {
                // This replaces the default empty list rather than appending to it.
                Operations = json["operations"].ToObject<List<Operation>>();
            }            
            if (json?["select"] != null)
            {
                foreach (var c in json["select"])
                {
                    var colName = (string)c;
                    Columns.Add(GetField(colName));
                }
                //if updateable table, implicitly include Version column; include ID column whenever the view has one
                //hard-coded names is not ideal but the ROOT type are constant this way
                if ((View is Datamodel.Table table) && table.IsUpdateable)
                {
                    if(Columns.Any(c=>c.Name.Equals("Version", StringComparison.OrdinalIgnoreCase)) == false)
                    {
                        Columns.Add(GetField("Version"));
                    }
                }
                // ID is added only when the view has such a column, so views without one still
                // pass Validate.
                if(View.Columns.Any(c => c.Name.Equals("id", StringComparison.OrdinalIgnoreCase)))
                {
                    if (Columns.Any(c => c.Name.Equals("ID", StringComparison.OrdinalIgnoreCase)) == false)
                    {
                        Columns.Add(GetField("ID"));
                    }
                } 
            }
            // Runs after all columns, sortings and filters are set, since it checks each field
            // name against the view.
            Validate();
        }       
    }
}
