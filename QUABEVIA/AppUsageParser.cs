/*
 * Turns one computer's usage report, one record per newline-separated line with seven
 * semicolon-separated fields, into a list of AppUsageEntry values. ParseString walks the lines and
 * hands each to ParseEntry, which validates and normalizes the executable name, fills in defaults
 * for unreadable dates and time, and rejects lines that fail the checks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QUABEVIA
{
    public class AppUsageParser
    {
        public static readonly char[] lineSplit = new char[] { '\n' };
        public static readonly char[] semicolonSplit = new char[] { ';' };
        /// <summary>
        /// Matches whitespace and quote characters in executable names.
        /// </summary>
        private static Regex exeNameCleaner = new Regex("[\\s\"']");

        /// <summary>
        /// Skips empty lines and bad lines, and keeps only the first error seen. The error is
        /// printed only when no line parsed at all, so a report with one bad line among good ones
        /// is accepted silently.
        /// </summary>
        public static List<AppUsageEntry> ParseString(String input, long computerID)
        {
            List<AppUsageEntry> result = new List<AppUsageEntry>();
            String[] lines = input.Split(AppUsageParser.lineSplit);
            String error = null;

            foreach (String line in lines)
            {
                if (line == String.Empty)
                    continue;
                try
                {
                    AppUsageEntry curEntry;
                    if (AppUsageParser.ParseEntry(line, out curEntry))
                    {
                        result.Add(curEntry);
                    }
                    else if(error == null)
                    {
                        error = "Malformed app tracking data for computer " + computerID.ToString() + ": \"" + line + "\"";
                    }
                }
                catch(Exception)
                {
                    // An exception from parsing gives the shorter message without the line text.
                    if (error == null)
                        error = "Malformed app tracking data for computer " + computerID.ToString();
                }
            }

            if (result.Count == 0 && error != null)
            {
                Console.WriteLine(error);
            }

            return result;
        }

        /// <summary>
        /// Only fields 0, 1, 3, 5 and 6 are read; fields 2 and 4 are ignored. The entry is assigned
        /// even when false is returned.
        /// </summary>
        public static bool ParseEntry(String line, out AppUsageEntry entry)
        {
            String[] fields = line.Split(AppUsageParser.semicolonSplit);
            entry = new AppUsageEntry();

            if (fields.Length != 7)
                return false;

            // The length is checked before cleaning, so an over-long raw name is rejected even if
            // trimming would shorten it.
            if (fields[0].Length >= 255)
                return false;

            // Each whitespace or quote character becomes a space: my "app".exe becomes my  app
            // .exe, which is then trimmed and wrapped in double quotes.
            if (exeNameCleaner.IsMatch(fields[0]))
                fields[0] = exeNameCleaner.Replace(fields[0], " ");

            fields[0] = fields[0].Trim();
            if (fields[0].Length < 1)
                return false;

            entry.exe_name = "\"" + fields[0] + "\"";

            if (!RelevanceUtil.ParseDateTime(fields[1], out entry.first_used))
                entry.first_used = new DateTime(2007, 1, 1, 0, 0, 0);

            if (!RelevanceUtil.ParseDateTime(fields[3], out entry.last_used))
                entry.last_used = entry.first_used;

            if (!RelevanceUtil.ParseInterval(fields[5], out entry.total_time))
                entry.total_time = 0;

            // An empty run count leaves total_runs at the entry's default; a non-numeric or
            // out-of-range count rejects the whole line.
            if (fields[6] != String.Empty)
            {
                try
                {
                    entry.total_runs = long.Parse(fields[6]);
                }
                catch (FormatException)
                {
                    return false;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }

            if (entry.last_used < entry.first_used)
                return false;

            return true;
        }
    }
}
