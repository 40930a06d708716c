/*
 * Extension methods read typed values from an ini-parser PropertyCollection. Each falls back to a
 * given default when the stored text does not parse, or returns null in the case of the entry
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IniParser.Model;

namespace Licensing
{
    static class IniParserExtensions
    {
        public static long GetLong(this PropertyCollection propData, string key, long defaultVal)
        {
            var returnVal = defaultVal;
            if (Int64.TryParse(propData[key], out long tmpVal))
            {
                returnVal = tmpVal;
            }

            return returnVal;
        }

        public static DateTime GetDateTime(this PropertyCollection propData, string key, string format, DateTime defaultDateTime)
        {
            var returnVal = defaultDateTime;
            // The match must be exact to format and uses the current culture, since the provider
            // is null.
            if (DateTime.TryParseExact(propData[key], format, null, DateTimeStyles.None, out DateTime tmpVal))
            {
                returnVal = tmpVal;
            }
            return returnVal;
        }

        // Entries of a '|'-separated value; entries whose id is in allowedIds are activated.
        // Returns null when the value is empty.
        public static List<DeviceEntry> GetEntryList(this PropertyCollection propData, string key, List<string> allowedIds)
        {
            List<DeviceEntry> entries = null;

            string value = propData[key];
            if (!string.IsNullOrWhiteSpace(value))
            {
                entries = new List<DeviceEntry>();
                value.Split('|').ToList().ForEach(item =>
                {
                    // Items for which DeviceEntry.Parse returns null are dropped, so a value made
                    // only of bad items gives an empty list rather than null.
                    var entry = DeviceEntry.Parse(item);
                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                });
            }

            // Matching is on PartA using List.Contains, which compares strings exactly. Unmatched
            // entries keep whatever Completed value Parse gave them.
            if (allowedIds != null && allowedIds.Any() && entries != null && entries.Any())
            {
                entries.Where(entry => allowedIds.Contains(entry.PartA)).ToList()
                    .ForEach(entry => entry.Completed = true);
            }
            return entries;
        }
    }
}
