/*
 * Parsing helpers for relevance output. They split multi-line values, read day and time intervals
 * as seconds, and read formatted timestamps as UTC.
 */
using System.Globalization;
using System;

namespace QUABEVIA
{
    class RelevanceUtil
    {
        static public readonly char[] spaceSplit = new char[] { ' ' };
        static public readonly IFormatProvider culture = new CultureInfo("en-US", false);
        static public readonly string dateFormatString = "ddd, dd MMM yyyy HH:mm:ss zzz";

        public static string[] SplitPropertyValues(string input)
        {
            // Only one trailing empty element is removed: "a\nb\n" gives ["a","b"], "a\n\n" gives
            // ["a",""], and an empty input gives an empty array.
            string[] lines = input.Split(new char[] { '\n' });
            // Chop off the last element if it came from a trailing newline.
            if (lines.Length != 0 && lines[lines.Length - 1] == string.Empty)
            {
                var fixed_lines = new string[lines.Length - 1];
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    fixed_lines[i] = lines[i];
                }
                return fixed_lines;
            }
            return lines;
        }

        public static bool ParseInterval(string interval, out long seconds)
        {
            seconds = 0;
            int dayPosition = interval.IndexOf(" day");
            int nextPosition = 0;
            if (dayPosition != -1)
            {
                // The digits before " day" are the day count, so "2 days 01:02:03" starts at
                // 172800. nextPosition then lands on the 's' of "days", and the loop skips ahead
                // to the first digit.
                seconds = long.Parse(interval.Substring(0, dayPosition)) * (24 * 3600);
                nextPosition = dayPosition + 4;

                //in case there is something nonsense between days and time like "1 day malformed 14:44:55"
                for (; nextPosition < interval.Length; nextPosition++)
                {
                    if (interval[nextPosition] >= '0' && interval[nextPosition] <= '9')
                        break;

                    if (interval[nextPosition] == '-')
                        return false;
                }

                if (nextPosition >= interval.Length) //no time data after day
                    return seconds >= 0;
            }

            // A minus sign in front of the time rejects the interval.
            if (interval[nextPosition] == '-')
                return false;

            // Expects two-digit fields at offsets 0, 3 and 6 from the first digit. The example
            // adds 3600 + 120 + 3 for 176523 seconds, and "01:02:03" alone gives 3723.
            seconds += (int.Parse(interval.Substring(nextPosition, 2)) * 3600 +
                                int.Parse(interval.Substring(nextPosition + 3, 2)) * 60 +
                                int.Parse(interval.Substring(nextPosition + 6, 2)));

            return seconds >= 0;
        }

        public static bool ParseDateTime(string datetime, out DateTime t)
        {
            t = DateTime.MinValue;
            
            try
            {
                t = DateTime.ParseExact(datetime, RelevanceUtil.dateFormatString, RelevanceUtil.culture);
            }
            catch (FormatException)
            {
                return false;
            }

            // ParseExact applies the zzz offset and returns local time, so this converts it back
            // to the UTC instant. The year check that follows accepts 1900 through 2078.
            t = t.ToUniversalTime();

            if (t.Year < 1900 || t.Year >= 2079)
                return false;

            return true;
        }
    }
}
