/*
 * Carries a list of result rows plus a separately set Total; Count is derived from the rows and is
 * zero when the list is null.
 */
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.Queries
{
    public class QueryResult
    {
        public List<DynamicEntity> Rows { get; set; } = new List<DynamicEntity>();
        public long Total { get; set; }
        public long Count { get => Rows == null? 0: Rows.Count; }

        public QueryResult()
        {

        }
    }
}
