/*
 * Shapes a set of rows as an OData JSON response: the rows serialize under value, and
 * @odata.context is built from Hostname and Name, which are themselves kept out of the JSON.
 */
using System;
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.OData
{
    /// <summary>
    /// OData payload in Json
    /// http://docs.oasis-open.org/odata/odata-json-format/v4.0/cn01/odata-json-format-v4.0-cn01.html#_Toc382399631
    /// </summary>
    public class ODataSetPayload
    {
        #region Properties

        [Newtonsoft.Json.JsonIgnore]
        public string Hostname { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string Name { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "@odata.context")]
        public string ODataContext { get { return Hostname + "/odata/$metadata" + (String.IsNullOrEmpty(Name) ? "" : "#" + Name); } }
        [Newtonsoft.Json.JsonProperty(PropertyName = "value")]
        public IEnumerable<Dictionary<string, object>> Value { get; set; }

        #endregion
    }
}
