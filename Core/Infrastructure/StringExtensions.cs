using System.Text;
using Newtonsoft.Json.Serialization;

namespace Oblatec.Core.Infrastructure
{
    public static class StringExtensions
    {
        private static readonly CamelCaseNamingStrategy CamelCase = new CamelCaseNamingStrategy();

        /// <summary>
        /// Camel-cases a column name for JSON keys the way Json.NET does: "ID" gives "id",
        /// "EClass" gives "eClass" and "SubjectID" gives "subjectID".
        /// </summary>
        public static string ToLowerFirst(this string s) => CamelCase.GetPropertyName(s, false);

        public static string ToUpperFirst(this string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// AppendLine with string.Format; without arguments the text is appended as it is, since
        /// SQL text may hold braces.
        /// </summary>
        public static StringBuilder AppL(this StringBuilder sb, string format, params object[] args) =>
            sb.AppendLine(args.Length == 0 ? format : string.Format(format, args));
    }

    /// <summary>The one source of "now" for audit stamps.</summary>
    public static class Now
    {
        public static System.DateTime Utc => System.DateTime.UtcNow;
        public static System.DateTime Date => System.DateTime.UtcNow.Date;
        /// <summary>Date and time of a storage transaction.</summary>
        public static System.DateTime Dti => System.DateTime.UtcNow;
    }
}
