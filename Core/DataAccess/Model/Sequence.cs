using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Core.DataAccess.Model
{
    /// <summary>One row of Core_Sequence: the ID sequence of a table ("SampleID") or a custom one.</summary>
    public class Sequence
    {
        public string ID { get; set; }
        public string Prefix { get; set; }
        public int MinDigits { get; set; }
        public string Type { get; set; }
    }

    public static class DatamodelExtensions
    {
        /// <summary>Whether a column of that name exists, ignoring case.</summary>
        public static bool ContainsName(this IEnumerable<Datamodel.Column> columns, string name) =>
            columns.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
