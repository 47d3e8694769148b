/*
 * Builds a query for one entity of a view, matched by ID, that also asks for the access-type and
 * eclass columns and redacted values, then checks its field names.
 */
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{   
    public class QueryFetchEntity : QueryDefinition
    {
        public QueryFetchEntity(Datamodel model, string lcEClass, string id)
        {           
            View = model.FindView(lcEClass);
            IncludeAccessTypeColumn = true;
            IncludeEClassColumn = true;
            IncludeRedacted = true;            
            FilterExpression = new Filter(new Field("ID"), Filter.OP_EQUALS, id);
            Validate();
        }  
    }
}
