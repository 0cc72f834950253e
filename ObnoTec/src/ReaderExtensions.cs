/*
 * Reads OleDb result columns by name and tolerates bad data. A missing column or database null
 * becomes null, and the numeric readers turn that, or unparsable text, into 0 instead of throwing.
 * GetDateTime merges a date column and a separate time-of-day text column into one DateTime.
 */
using DataAccessLayer;
using ObnoTec.Models;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObnoTec
{
    internal static class ReaderExtensions
    {
        static readonly Regex doubleFilter = new Regex(@"[^0-9.-]");
        static readonly Regex intFilter = new Regex(@"[^0-9-]");

        /// <summary>
        /// reader[name] throws IndexOutOfRangeException for an unknown column. That case and DBNull
        /// both map to null, which GetString, GetDouble, GetInt and GetDateTime build on.
        /// </summary>
        static object GetValue(this System.Data.OleDb.OleDbDataReader reader, string name)
        {
            try
            {
                var value = reader[name];
                if (value == null || value is DBNull) return null;
                return value;
            }
            catch (IndexOutOfRangeException) { return null; }
        }

        public static string GetString(this System.Data.OleDb.OleDbDataReader reader, string name)
        {
            var result = reader.GetValue(name);
            return result == null ? null : result.ToString();
        }

        public static double GetDouble(this System.Data.OleDb.OleDbDataReader reader, string name)
        {
            try
            {
                var value = reader.GetValue(name);
                var str = value.ToString();
                if (value == null || string.IsNullOrWhiteSpace(str)) return 0;
                // Commas become points and everything but digits, '.' and '-' is dropped, so "3,5
                // mV" becomes "3.5". While more than one point remains, the last character is cut,
                // so "1.234.56" becomes "1.234".
                str = str.Replace(',', '.');
                str = doubleFilter.Replace(str, "");
                while (str.Count(c => c == '.') > 1)
                    str = str.Substring(0, str.Length - 1);
                return double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        public static int GetInt(this System.Data.OleDb.OleDbDataReader reader, string name)
        {
            try
            {
                var value = reader.GetValue(name);
                if (value == null || string.IsNullOrWhiteSpace(value.ToString())) return 0;
                // Only digits and '-' survive, so "12 ms" reads as 12 and "1.5" as 15. Text
                // without digits, or a value outside the int range, throws and yields 0.
                return Convert.ToInt32(intFilter.Replace(value.ToString(), ""));
            }
            catch
            {
                return 0;
            }
        }

        public static DateTime GetDateTime(this System.Data.OleDb.OleDbDataReader reader, string dateName, string timeName)
        {
            var dateStr = "";
            // The cast is outside the try, so a non-string time value throws InvalidCastException
            // without the wrapping message.
            var timeStr = (string)reader.GetValue(timeName);
            try
            {
                var resultDate = DateTime.MinValue;
                try
                {
                    resultDate = (DateTime)reader.GetValue(dateName);
                }
                catch
                {
                    bool success = false;
                    dateStr = (string)reader.GetValue(dateName);
                    // Separators are tried in this order, and the first that yields three integers
                    // and a valid date wins. A middle part above 12 means month/day/year,
                    // otherwise day/month/year, so 3/25/Y gives 25 March and 5.3.Y gives 5 March.
                    // A year-first Y-03-25 fails every separator and ends in "invalid date".
                    foreach (var c in new[] { '-', '.', '/' })
                    {
                        try
                        {
                            var split = dateStr.Split(c);
                            int int1 = int.Parse(split[0]);
                            int int2 = int.Parse(split[1]);
                            int int3 = int.Parse(split[2]);
                            if (int2 > 12) //int month, int day, int year
                                resultDate = new DateTime(int3, int1, int2);
                            else //int day, int month, int year
                                resultDate = new DateTime(int3, int2, int1);
                            success = true;
                            break;
                        }
                        catch { }
                    }
                    if (!success) throw new Exception("invalid date");
                }
                // Group 1 is the hour, 2 the minute, 4 optional seconds (ignored) and 6 AM/PM.
                // "1:15 PM" gives 13:15, "12:05 AM" gives 00:05 and "12:05 PM" stays 12:05. A text
                // with no match fails in int.Parse and gets wrapped below.
                var time = Regex.Match(timeStr, @"(\d+):(\d+)(:(\d+))?( (AM|PM))?", RegexOptions.IgnoreCase);
                var isPM = time.Groups[6].Success && time.Groups[6].Value.ToLower() == "pm";
                int hour = int.Parse(time.Groups[1].Value);
                int minute = int.Parse(time.Groups[2].Value);
                if (isPM && hour != 12) hour += 12;
                if (time.Groups[6].Success && !isPM && hour == 12) hour = 0;
                return new DateTime(resultDate.Year, resultDate.Month, resultDate.Day, hour, minute, 0);
            }
            catch (Exception ex)
            {
                // dateStr is filled only when the date column was not a DateTime, so otherwise the
                // message shows an empty date.
                throw new Exception("Failed to decode DateTime (DATE:'" + dateStr + "' TIME:'" + timeStr + "')", ex);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match. An unknown name returns 0, the same index as the first
        /// column.
        /// </summary>
        public static int GetFieldIndex(this System.Data.OleDb.OleDbDataReader reader, string fieldName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                if (reader.GetName(i) == fieldName) return i;
            return 0;
        }
    }
}
