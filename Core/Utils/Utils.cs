using System;
using Newtonsoft.Json.Linq;

namespace Oblatec.Core.Utils
{
    public static class JObjectExtensions
    {
        /// <summary>Reads a property by name ignoring case; default when it is missing or null.</summary>
        public static T ValueIC<T>(this JObject obj, string propertyName)
        {
            var token = obj.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }
    }

    public static class Well
    {
        /// <summary>Well label from 1-based plate row and column: row 1, column 3 gives "A03".</summary>
        public static string Format(int row, int col) => $"{(char)('A' + row - 1)}{col:00}";
    }
}
