/*
 * Extension helpers for strings, enums and DataTables. The string helpers keep a prefix or suffix
 * of at most a given length, and two of them mark truncation with an ellipsis. ToDataTable turns a
 * sequence of objects into a table with one column per public property. ParseDataTable maps rows
 * back into new objects by matching each writable property to a column by its name or a serializer
 * alias, then converting the cell. Reflection results for ParseDataTable are held in two
 * thread-safe dictionaries, so repeat calls reuse them.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace LanriNia.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Returns at most length leading characters: "abcdef".Left(3) is "abc" and Left(10) is the
        /// whole string. A negative length makes Substring throw.
        /// </summary>
        public static string Left(this string str, int length)
        {
            return str.Substring(0, Math.Min(length, str.Length));
        }
        /// <summary>
        /// Returns at most length trailing characters: "abcdef".Right(2) starts at 6 - 2 = 4 and
        /// gives "ef". A length above the string length clamps the start to 0.
        /// </summary>
        public static string Right(this string str, int length)
        {
            return str.Substring(Math.Max(0, str.Length - length));
        }

        /// <summary>
        /// "abcdef".LeftEllipses(3) gives "abc...", so the result can be three characters longer
        /// than length. No ellipsis is added when the string fits.
        /// </summary>
        public static string LeftEllipses(this string str, int length)
        {
            return str.Substring(0, Math.Min(length, str.Length)) + (str.Length > length ? "..." : "");
        }
        /// <summary>
        /// The ellipsis goes after the kept tail, so "abcdef".RightEllipses(2) gives "ef...".
        /// </summary>
        public static string RightEllipses(this string str, int length)
        {
            return str.Substring(Math.Max(0, str.Length - length)) + (str.Length > length ? "..." : "");
        }

        /// <summary>
        /// Falls back to the member name when there is no DescriptionAttribute. A value that has no
        /// single named member makes GetField return null and the call throws.
        /// </summary>
        public static string ToDescriptionString(this Enum val)
        {
            var attributes = (DescriptionAttribute[])val.GetType().GetField(val.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : val.ToString();
        }

        /// <summary>
        /// Columns follow the order GetProperties returns, and each row reads values in that same
        /// order so cells line up. Nullable property types are unwrapped because DataColumn does
        /// not accept Nullable&lt;T&gt;.
        /// </summary>
        public static DataTable ToDataTable<T>(this IEnumerable<T> self)
        {
            var properties = typeof(T).GetProperties();

            var table = new DataTable();
            foreach (var prop in properties) table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            foreach (var entity in self) table.Rows.Add(properties.Select(p => p.GetValue(entity)).ToArray());

            return table;
        }

        /// <summary>
        /// Writable properties per target type, filled on the first ParseDataTable call for that
        /// type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> WritablePropertyCache = new();
        /// <summary>
        /// Candidate column names per property, built by GetColumnNames.
        /// </summary>
        private static readonly ConcurrentDictionary<PropertyInfo, string[]> PropertyColumnNamesCache = new();

        /// <summary>
        /// Every row yields one new T. A property keeps the value new T() gave it when no column
        /// matches, the cell is DBNull or conversion fails, so a bad cell never stops the parse.
        /// </summary>
        public static IEnumerable<T> ParseDataTable<T>(this DataTable dt) where T : new()
        {
            var properties = WritablePropertyCache.GetOrAdd(typeof(T), type =>
                type.GetProperties().Where(p => p.CanWrite).ToArray());

            // Column lookup ignores case, so a column named orderid fills a property OrderId.
            var columns = dt.Columns.Cast<DataColumn>()
                .ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);

            var result = new List<T>(dt.Rows.Count);

            foreach (DataRow row in dt.Rows)
            {
                var item = new T();

                foreach (var property in properties)
                {
                    if (!TryGetColumn(columns, property, out var column))
                        continue;

                    var rawValue = row[column];
                    if (rawValue == DBNull.Value)
                        continue;

                    // An int? property gets the cell converted to int, which SetValue stores into
                    // the nullable.
                    var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                    if (!TryConvertValue(rawValue, targetType, out object converted))
                        continue;

                    property.SetValue(item, converted);
                }

                result.Add(item);
            }

            return result;
        }

        private static bool TryGetColumn(
            IReadOnlyDictionary<string, DataColumn> columns,
            PropertyInfo property,
            out DataColumn column)
        {
            // Names are tried in the order GetColumnNames produced them, and the first one that
            // matches a column wins.
            foreach (var name in GetColumnNames(property))
            {
                if (columns.TryGetValue(name, out column))
                    return true;
            }

            column = null;
            return false;
        }

        private static string[] GetColumnNames(PropertyInfo property)
        {
            // The property's own name is always a candidate. Non-blank names from JSON, DataMember
            // and XML attributes are added as aliases, and the case-insensitive set drops
            // duplicates such as Id and id.
            return PropertyColumnNamesCache.GetOrAdd(property, p =>
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { p.Name };

                foreach (var attr in p.GetCustomAttributes())
                {
                    switch (attr)
                    {
                        case JsonPropertyNameAttribute j when !string.IsNullOrWhiteSpace(j.Name):
                            names.Add(j.Name);
                            break;

                        case Newtonsoft.Json.JsonPropertyAttribute jn when !string.IsNullOrWhiteSpace(jn.PropertyName):
                            names.Add(jn.PropertyName);
                            break;

                        case DataMemberAttribute dm when !string.IsNullOrWhiteSpace(dm.Name):
                            names.Add(dm.Name);
                            break;

                        case XmlElementAttribute xe when !string.IsNullOrWhiteSpace(xe.ElementName):
                            names.Add(xe.ElementName);
                            break;

                        case XmlAttributeAttribute xa when !string.IsNullOrWhiteSpace(xa.AttributeName):
                            names.Add(xa.AttributeName);
                            break;

                        case XmlArrayAttribute xr when !string.IsNullOrWhiteSpace(xr.ElementName):
                            names.Add(xr.ElementName);
                            break;
                    }
                }

                return names.ToArray();
            });
        }

        private static bool TryConvertValue(object value, Type targetType, out object converted)
        {
            // A blank string counts as no value for any non-string target, so "" or "  " into an
            // int property leaves it unset.
            if (value is string s && string.IsNullOrWhiteSpace(s) && targetType != typeof(string))
            {
                converted = null;
                return false;
            }

            try
            {
                // Values already of the target type pass through as they are, e.g. an int cell
                // into an int property.
                if (targetType.IsInstanceOfType(value))
                {
                    converted = value;
                    return true;
                }

                if (targetType.IsEnum)
                {
                    // Matches member names ignoring case; Enum.Parse also accepts a numeric
                    // string.
                    converted = Enum.Parse(targetType, value.ToString(), ignoreCase: true);
                    return true;
                }

                if (targetType == typeof(Guid))
                {
                    converted = value is Guid g ? g : Guid.Parse(value.ToString());
                    return true;
                }

                if (targetType == typeof(DateTimeOffset))
                {
                    if (value is DateTimeOffset dto)
                    {
                        converted = dto;
                        return true;
                    }

                    if (value is DateTime dt)
                    {
                        // A DateTime without a kind is taken as UTC, so it gets offset zero; Local
                        // or Utc values take the offset their kind implies.
                        if (dt.Kind == DateTimeKind.Unspecified)
                            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);

                        converted = new DateTimeOffset(dt);
                        return true;
                    }

                    // Text is parsed with the invariant culture, and RoundtripKind keeps any
                    // offset or Z marker in it.
                    converted = DateTimeOffset.Parse(
                        value.ToString(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);

                    return true;
                }

                if (targetType == typeof(DateTime))
                {
                    if (value is DateTime dt)
                    {
                        converted = dt;
                        return true;
                    }

                    converted = DateTime.Parse(
                        value.ToString(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);

                    return true;
                }

                if (targetType == typeof(TimeSpan))
                {
                    converted = value is TimeSpan ts
                        ? ts
                        : TimeSpan.Parse(value.ToString(), CultureInfo.InvariantCulture);

                    return true;
                }

                // Everything else, such as numbers, bool and string, goes through
                // Convert.ChangeType with the invariant culture, so "1.5" into a decimal gives 1.5
                // whatever the thread culture.
                converted = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                // Any exception during conversion becomes a false result, leaving the property
                // unset.
                converted = null;
                return false;
            }
        }
    }

}
