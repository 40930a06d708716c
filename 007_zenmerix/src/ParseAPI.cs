/*
 * Static helpers that coerce loosely typed values into booleans, numbers, dates and comparison
 * results, mostly answering false, null or default instead of throwing. Several helpers chain:
 * ToBool and Sum rely on IsNumeric and ChangeType, and ToExpression turns numeric pairs into
 * doubles before using one static default comparer. Date helpers go through ToDateTime with
 * invariant culture and a yyyyMMdd default, while TryToTimestamp reads integers as Unix
 * milliseconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORDEVAN
{
    public static class ParseAPI
    {
        /// <summary>
        /// Strings are not ICollection, so they reach the IEnumerable branch: an empty string gives
        /// false and any other string gives true. Null gives false.
        /// </summary>
        public static bool CheckValid(object? input)
        {
            if (input is ICollection collection)
            {
                return collection.Count > 0;
            }

            // Handle non-ICollection enumerables (e.g. LINQ query results, IEnumerable<T>)
            // that do not also implement ICollection.
            if (input is IEnumerable enumerable)
            {
                // Only the first element is pulled, but a lazy sequence is still started here.
                return enumerable.Cast<object?>().Any();
            }

            return input != null;
        }

        internal static List<string> CoalesceValid(List<string> primary, List<string> fallback)
        {
            // Falls back even when the fallback is empty too, and when primary is null.
            return CheckValid(primary) ? primary : fallback;
        }

        /// <summary>
        /// Numbers and numeric strings count as true only when they convert to exactly 1 or -1. For
        /// example 2 gives false, and 1.4 gives true because Convert rounds it to 1.
        /// </summary>
        public static bool ToBool<T>(T input)
        {
            if (input != null)
            {
                if (typeof(T) == typeof(bool))
                {
                    return ChangeType<bool>(input);
                }
                else if (IsNumeric(input))
                {
                    // A failed conversion returns 0, for example on overflow. Control then falls
                    // through to the text checks below.
                    if (ChangeType<int>(input) == 1 || ChangeType<int>(input) == -1)
                    {
                        return true;
                    }
                }

                // A char is not numeric under IsNumeric, so '1' is caught here instead.
                if ((typeof(T) == typeof(char)) && ChangeType<char>(input) == '1')
                {
                    return true;
                }
                else if (typeof(T) == typeof(string))
                {
                    char[] filters = { ' ', '\'' };
                    // Trimming spaces and single quotes from both ends makes an input like 'TRUE'
                    // with its quotes read as "true".
                    string val = ChangeType<string>(input).ToLower().Trim(filters);

                    if (val == "true" || val == "1" || val == "-1")
                    {
                        return true;
                    }
                }
                else if (typeof(T) == typeof(object))
                {
                    // With T as object, boxed numbers were already checked above. A remaining
                    // value such as a boxed 2 is turned into text "2" and gives false.
                    if (input is bool)
                    {
                        return ToBool<bool>(ChangeType<bool>(input));
                    }
                    else
                    {
                        return ToBool<string>(ChangeType<string>(input));
                    }
                }
            }

            return false;
        }

        public static bool IsList(object? o)
        {
            if (o == null) return false;
            // The open generic definition must accept List<>, so a List<int> passes while a
            // non-generic ArrayList fails.
            return o is IList &&
                   o.GetType().IsGenericType &&
                   o.GetType().GetGenericTypeDefinition()
                    .IsAssignableFrom(typeof(List<>));
        }

        /// <summary>
        /// 判断对象是否为数字类型
        /// </summary>
        /// <param name="o">Object</param>
        /// <returns></returns>
        public static bool IsNumeric(this object o)
        {
            // Calls GetType on o, so o must not be null. Char and Boolean fall to the default case
            // and give false.
            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                case TypeCode.String:
                    var str = o.ToString();
                    if (string.IsNullOrEmpty(str)) return false;
                    // Optional sign, no leading zeros, optional fraction. "-12.5" and "0" match,
                    // while "012", "1e3", ".5" and "1." do not.
                    var pattern = @"^[\+-]?(0|[1-9]\d*)(\.\d+)?$";
                    return Regex.IsMatch(str!, pattern);
                default:
                    return false;
            }
        }

        /// <summary>
        /// 将字符串转换为数值类型（如果字符串是数值类型）
        /// </summary>
        /// <param name="str">字符串</param>
        /// <returns></returns>
        public static object? ToNumeric(this string str)
        {
            // "3" becomes a boxed long and "3.25" a boxed double. A digit string too long for a
            // long fails TryParse and gives null.
            if (string.IsNullOrEmpty(str)) return null;
            var pattern = @"^[\+-]?(0|[1-9]\d*)(\.\d+)?$";
            if (!Regex.IsMatch(str, pattern)) return null;
            // 判断是否有小数
            if (str.Contains("."))
            {
                if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var dbl))
                {
                    return dbl;
                }
            }
            else
            {
                if (long.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var lng))
                {
                    return lng;
                }
            }
            return null;
        }

        public static bool ToDateTime(string input, out DateTime date)
        {
            //Import possible datetime format. yyyyMMdd
            return ToDateTime(input, "yyyyMMdd", out date);
        }

        public static bool ToDateTime(string input, string format, out DateTime date)
        {
            // The format must match exactly under invariant culture, so with the default format a
            // string with separators fails.
            return DateTime.TryParseExact(input, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date);
        }

        /// <summary>
        /// Try convert input with {datetime/number/string} to {DateTime in UTC kind}
        /// </summary>
        /// <param name="date"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryToTimestamp(this object date, out DateTime result)
        {
            // Every failing path leaves result at default.
            result = default;

            if (date != null)
            {
                // A DateTime is returned with its Kind unchanged and is not converted to UTC.
                if (date is DateTime)
                {
                    result = (DateTime)date;
                    return true;
                }
                else if (date is string ts)
                {
                    // try convert string to numeric type
                    if (long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)
                        && ms >= DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
                        && ms <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                    {
                        var offset = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                        result = offset.UtcDateTime;
                        return true;
                    }
                    else if (DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dtoffset))
                    {
                        result = dtoffset.UtcDateTime; // make sure is in UTC kind
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Other types go through Convert.ToInt64, which rounds doubles. Values out of
                    // range make FromUnixTimeMilliseconds throw, and the filter below catches that
                    // and returns false.
                    try
                    {
                        var ms = Convert.ToInt64(date, CultureInfo.InvariantCulture);
                        var offset = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                        result = offset.UtcDateTime;
                        return true;
                    }
                    catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException || ex is ArgumentOutOfRangeException)
                    {

                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Convert DateTime to epoch microsecond.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static long ToEpochMicrosecond(this DateTime date)
        {
            // ToUniversalTime treats an Unspecified value as local time. The cast truncates toward
            // zero.
            return (long)(date.ToUniversalTime() - DateTime.UnixEpoch).TotalMicroseconds;
        }

        /// <summary>
        /// Convert DateTime to epoch millisecond.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static long ToEpochMilliseconds(DateTime date)
        {
            return (long)(date.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
        }

        public static bool IsDateTime(string input)
        {
            return ToDateTime(input, out var date);
        }

        public static bool IsPreviousDate(DateTime input)
        {
            // ToUtc leaves Unspecified values untouched, so they are compared as if already UTC.
            // Any moment of the current UTC day is not previous.
            return ToUtc(input) < DateTime.UtcNow.Date;
        }

        public static bool IsPreviousDate(string input, string format = "yyyyMMdd")
        {
            // Input that does not match the format gives false, not an exception.
            return ToDateTime(input, format, out var date) && date < DateTime.UtcNow.Date;
        }

        public static DateTime ToUtc(this DateTime input)
        {
            if (input.Kind != DateTimeKind.Unspecified)
            {
                return input.ToUniversalTime();
            }

            return input;
        }

        /// <summary>
        /// Four characters are read as a year and always give December's count, 31. Six characters
        /// split into four year digits and two month digits. Any other length, or blank input,
        /// gives 28. Non-digit text or a month outside 1 to 12 throws.
        /// </summary>
        public static int DaysinMonth(string date)
        {
            if (!string.IsNullOrWhiteSpace(date))
            {
                //combine Year yyyy
                if (date.Length == 4)
                {
                    return DateTime.DaysInMonth(int.Parse(date), 12);
                }
                else if (date.Length == 6)
                {
                    var yearLength = 4;
                    var year = int.Parse(date.Substring(0, yearLength));
                    var monthStr = date.Substring(yearLength);
                    return DateTime.DaysInMonth(year, int.Parse(monthStr));
                }
            }

            return 28;
        }

        /// <summary>
        /// Every exception is swallowed, so for value types a failed conversion looks like a real
        /// zero or false.
        /// </summary>
        public static T? ChangeType<T>(this object obj)
        {
            try
            {
                return (T)Convert.ChangeType(obj, typeof(T));
            }
            catch
            {
                return default;
            }
        }

        public static bool Sum(object x, object y, out double val)
        {
            val = 0;
            // Strings take part only if they match the IsNumeric pattern. For example "1.5" and 2
            // give 3.5. Both values are summed as doubles, so large longs or decimals can lose
            // precision.
            if (x != null && y != null && IsNumeric(x) && IsNumeric(y))
            {
                val = Convert.ToDouble(x, CultureInfo.InvariantCulture) + Convert.ToDouble(y, CultureInfo.InvariantCulture);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The default comparer uses x's IComparable and treats null as smaller than any value.
        /// </summary>
        private static System.Collections.Generic.IComparer<object> ObjectComparer =
            System.Collections.Generic.Comparer<object>.Default;

        /// <summary>
        /// Unknown operators give false. With x null, only "!=" against a non-null y is true, and
        /// two nulls satisfy "=", "&gt;=" and "&lt;=".
        /// </summary>
        public static bool ToExpression(string op, object? x, object? y)
        {
            if (x != null)
            {
                // Numeric pairs become doubles, so an int 2 and the string "2.0" compare equal.
                if (IsNumeric(x) && y != null && IsNumeric(y))
                {
                    x = Convert.ToDouble(x, CultureInfo.InvariantCulture);
                    y = Convert.ToDouble(y, CultureInfo.InvariantCulture);
                }
                else if (!(x is IComparable && (y == null || x.GetType() == y.GetType()))) // no order in common (a number and a text): only unequal
                    return op == "!=";

                switch (op)
                {
                    case "=":
                        return ObjectComparer.Compare(x, y) == 0;

                    case "!=":
                        return ObjectComparer.Compare(x, y) != 0;

                    case ">":
                        // With a comparable x and a null y, the comparer ranks x higher, so 5 >
                        // null is true.
                        return ObjectComparer.Compare(x, y) > 0;

                    case ">=":
                        return ObjectComparer.Compare(x, y) >= 0;

                    case "<":
                        return ObjectComparer.Compare(x, y) < 0;

                    case "<=":
                        return ObjectComparer.Compare(x, y) <= 0;
                }
            }
            else if (x == null && y != null && op.Equals("!="))
            {
                return true;
            }
            else if (x == null && y == null)
            {
                if (op.Equals("=") || op.Equals(">=") || op.Equals("<="))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool CheckIsPreviousFormat(string query)
        {
            // A plain, case-sensitive substring test: all three quoted keys must appear somewhere
            // in the text, in any order.
            return new List<string> { "\"src\":", "\"ts\":", "\"val\":" }.All(query.Contains);
        }
    }
}
