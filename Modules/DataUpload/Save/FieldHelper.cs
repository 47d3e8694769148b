/*
 * Converts JSON input to typed column values and fills missing or null entity fields with
 * defaults. GetFieldValue maps a token by the column's SQL type name and delegates date parsing to
 * ExtractDateFromJToken. SetDefault, SetNotNullDefaultColumns and SetNullValueTypes each fill
 * fields in place on the entity. Their rules differ in when they apply and what value they supply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.DataUpload.Save
{
    public class FieldHelper
    {
        /// <summary>
        /// Static, so the per-table column list is shared by all callers for the life of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, List<Column>> _cachedTableValueTypeColumns = new Dictionary<string, List<Column>>();
        public static void SetDefault(DynamicEntity entity, string fieldName, object value)
        {
            // The value is added only when the field is absent and the table has that column. A
            // field already present, even with null, is left as it is.
            if (!entity.HasField(fieldName) && entity.Table.HasColumn(fieldName))
            {
                entity.Add(fieldName, value);
            }
        }
        public static void SetNotNullDefaultColumns(DynamicEntity entity)
        {
            foreach (Column c in entity.Table.Columns.Where(c => !c.AllowNull && !string.IsNullOrEmpty(c.DefaultValue) && (!entity.HasField(c.Name) || entity.Value(c.Name) == null)))
            {
                object defaultValue = null;
                if (c.ClrType == "bool")
                {
                    // A bool default of "0" becomes false. Any other text, such as "1", becomes
                    // true.
                    defaultValue = c.DefaultValue != "0";
                }
                else if (c.ClrType == "int")
                {
                    defaultValue = int.Parse(c.DefaultValue);
                }
                else if (c.ClrType == "string")
                {
                    // Drops the first and last character, e.g. 'abc' becomes abc; other CLR types
                    // get null.
                    defaultValue = c.DefaultValue.Substring(1, c.DefaultValue.Length - 2);
                }
                entity[c.Name] = defaultValue;
            }
        }
        public static object GetFieldValue(Column column, JToken value)
        {
            // The token's text is kept as the result for types the switch does not handle, and it
            // is quoted in the error message.
            object ret = value.ToString();
            try
            {

                // Empty text yields null for every column type, before any conversion is tried.
                if (string.IsNullOrEmpty((string)ret))
                {
                    return null;
                }

                switch (column.Type)
                {
                    case "INT":
                        ret = value.Value<int>();
                        break;
                    case "BIGINT":
                        ret = value.Value<long>();
                        break;
                    case "BIT":
                        ret = value.Value<bool>();
                        break;
                    case "FLOAT":
                        ret = value.Value<double>();
                        break;
                    case "DECIMAL":
                        // The value is read as a double and then cast, so the decimal carries the
                        // double's precision.
                        ret = (decimal)value.Value<double>();
                        break;
                    case "DATE":
                        // DATE keeps only the day part, so a time of 14:30 is dropped to midnight.
                        ret = ExtractDateFromJToken(value).Value.Date;
                        break;
                    case "DATETIME2":
                        ret = ExtractDateFromJToken(value);
                        break;
                    case "BLOB":
                        ret = System.Convert.FromBase64String(value.ToString());
                        break;
                    case "JSON":
                        ret = value;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Any conversion failure is rethrown with the table and column names and the
                // original exception as inner exception.
                throw new Exception($"Error parsing value '{ret}' for field {column.Table.Name}.{column.Name}", e);
            }
            return ret;
        }

        public static void SetNullValueTypes(DynamicEntity entity)
        {
            List<Column> cols;
            if (!_cachedTableValueTypeColumns.TryGetValue(entity.Table.FullName, out cols))
            {
                var clrTypes = new List<string> { "bool", "int", "long", "decimal", "double" };
                // Only value-type CLR columns outside IgnoreFields are kept. For these, a missing
                // or null field becomes false or a typed zero.
                cols = entity.Table.Columns.Where(c => !ServiceSaveEntities.IgnoreFields.Contains(c.Name, System.StringComparer.OrdinalIgnoreCase) && clrTypes.Contains(c.ClrType)).ToList();
                _cachedTableValueTypeColumns.Add(entity.Table.FullName, cols);
            }
            foreach (var col in cols)
            {
                if (!entity.HasField(col.Name) || entity.Value(col.Name) == null)
                {
                    object defValue = null;
                    switch (col.ClrType)
                    {
                        case "bool":
                            defValue = false;
                            break;
                        case "int":
                            defValue = 0;
                            break;
                        case "long":
                            defValue = (long)0;
                            break;
                        case "decimal":
                            defValue = (decimal)0;
                            break;
                        case "double":
                            defValue = (double)0;
                            break;
                    }
                    if (defValue != null)
                    {
                        entity[col.Name] = defValue;
                    }
                }
            }
        }

        private static DateTime? ExtractDateFromJToken(JToken token)
        {
            // A token that is already a JSON date is returned without parsing text.
            var val = token.Type == JTokenType.Date ? token.Value<DateTime?>() : null;
            if (val != null)
            {
                return val;
            }
            var stringVal = token.Value<string>();
            DateTime date;
            // Text is parsed with the invariant culture. A time without a zone is taken as local
            // time.
            if (DateTime.TryParse(stringVal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date))
            {
                return date;
            }
            int days;
            // Only whole numbers strictly between 40000 and 100000 are read as Excel day counts.
            // For example, 45000 becomes 1 Jan 1900 plus 44998 days.
            if (int.TryParse(stringVal, out days) && days > 40000 && days < 100000)
            {
                // Excel time is number of days since 1.1.1900 but has the Lotus 1-2-3 bug, i.e. it thinks 29th February 1900 is real, so they all add extra days
                // https://support.microsoft.com/en-us/office/date-systems-in-excel-e7fe7167-48a9-4b96-bb53-5612a800b487
                // In SQL Server the days are counted since 1.1.1900 without this Lotus bug so the dates match those of Excel after 28/2-1900
                var excelDate = new DateTime(1900, 1, 1).AddDays(days - 2);
                return excelDate;
            }
            return token.Value<DateTime?>(); // To insert the correct error if the passed value could not be parsed
        }
    }
}
