/*
 * Tests matching of names against exact and trailing-wildcard patterns, parsing of app usage lines
 * of the form exe;first;x;last;x;interval;runs, and the interval and date parsers beneath them.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace QUABEVIA.Tests
{
    public class MatchingTests
    {
        [Fact]
        public void LexerMatchesExactAndWildcardPatterns()
        {
            // A trailing "*" matches any continuation, while keys without it need the whole input,
            // so "ABCX" and "AB" both fail.
            Lexer<int> lexer = new Lexer<int>();
            lexer.Add("ABC", 1);
            lexer.Add("ABCD", 2);
            lexer.Add("ABCE*", 3);
            int value = 0;
            Assert.True(lexer.Match("ABC", ref value));
            Assert.Equal(1, value);
            Assert.True(lexer.Match("ABCD", ref value));
            Assert.Equal(2, value);
            Assert.True(lexer.Match("ABCE and more", ref value));
            Assert.Equal(3, value);
            Assert.False(lexer.Match("ABCX", ref value));
            Assert.False(lexer.Match("AB", ref value));
        }

        [Fact]
        public void PackageMapPrefersExactNamesThenWildcards()
        {
            Guid exact = Guid.NewGuid(), wildcard = Guid.NewGuid(), found = Guid.Empty;
            PackageMap map = new PackageMap();
            map.Add("Office - 12.0", exact);
            // "Office - 12.0" matches both keys; the exact one wins, and the wildcard catches only
            // other versions.
            map.Add("Office - *", wildcard);
            Assert.True(map.Match("Office - 12.0", ref found));
            Assert.Equal(exact, found);
            Assert.True(map.Match("Office - 14.0", ref found));
            Assert.Equal(wildcard, found);
            Assert.False(map.Match("Visio - 12.0", ref found));
        }
    }

    public class AppUsageParserTests
    {
        const string First = "Mon, 05 Jan 2009 10:00:00 +00:00";
        const string Last = "Tue, 06 Jan 2009 12:30:00 +00:00";

        [Fact]
        public void ParsesAGoodLine()
        {
            AppUsageEntry entry;
            Assert.True(AppUsageParser.ParseEntry("my app.exe;" + First + ";x;" + Last + ";x;1 day 01:02:03;7", out entry));
            // The exe name comes back wrapped in double quotes.
            Assert.Equal("\"my app.exe\"", entry.exe_name);
            Assert.Equal(new DateTime(2009, 1, 5, 10, 0, 0), entry.first_used);
            Assert.Equal(new DateTime(2009, 1, 6, 12, 30, 0), entry.last_used);
            Assert.Equal(7, entry.total_runs);
            // 1 day 01:02:03 is 86400 + 3600 + 120 + 3 = 90123 seconds.
            Assert.Equal(86400 + 3723, entry.total_time);
        }

        [Fact]
        public void RejectsMalformedLines()
        {
            AppUsageEntry entry;
            // These lines are rejected: too few fields, a name with a quote and an apostrophe, a
            // non-numeric run count, and a first use after the last use.
            Assert.False(AppUsageParser.ParseEntry("a.exe;" + First + ";x;" + Last, out entry));
            Assert.False(AppUsageParser.ParseEntry("\"';" + First + ";x;" + Last + ";x;00:00:01;1", out entry));
            Assert.False(AppUsageParser.ParseEntry("a.exe;" + First + ";x;" + Last + ";x;00:00:01;many", out entry));
            Assert.False(AppUsageParser.ParseEntry("a.exe;" + Last + ";x;" + First + ";x;00:00:01;1", out entry));
            // ParseString drops a line it cannot parse instead of failing.
            Assert.Empty(AppUsageParser.ParseString("garbage\n", 5));
        }

        [Fact]
        public void BadDatesAndIntervalsFallBack()
        {
            AppUsageEntry entry;
            // Unreadable dates fall back to a fixed default for first use, with last use equal to
            // it. A negative interval and an empty run count both become 0, unlike "many", which
            // rejects the line.
            Assert.True(AppUsageParser.ParseEntry("a.exe;never;x;never;x;-00:00:01;", out entry));
            Assert.Equal(new DateTime(2007, 1, 1), entry.first_used);
            Assert.Equal(entry.first_used, entry.last_used);
            Assert.Equal(0, entry.total_time);
            Assert.Equal(0, entry.total_runs);
            // The bad second line is skipped and the good one kept.
            List<AppUsageEntry> entries = AppUsageParser.ParseString("a.exe;" + First + ";x;" + Last + ";x;00:00:01;1\nbad\n", 5);
            Assert.Single(entries);
        }
    }

    public class RelevanceUtilTests
    {
        [Fact]
        public void ParseIntervalReadsDaysAndTime()
        {
            long seconds;
            // 01:02:03 gives 3723 seconds, and each day adds 86400. 30000 days is 2,592,000,000,
            // beyond int, so seconds is long. A minus sign anywhere fails.
            Assert.True(RelevanceUtil.ParseInterval("01:02:03", out seconds));
            Assert.Equal(3723, seconds);
            Assert.True(RelevanceUtil.ParseInterval("2 days 00:00:10", out seconds));
            Assert.Equal(2 * 86400 + 10, seconds);
            Assert.True(RelevanceUtil.ParseInterval("3 days", out seconds));
            Assert.Equal(3 * 86400, seconds);
            Assert.True(RelevanceUtil.ParseInterval("30000 days", out seconds));
            Assert.Equal(30000L * 86400, seconds);
            Assert.False(RelevanceUtil.ParseInterval("-3 days", out seconds));
            Assert.False(RelevanceUtil.ParseInterval("-00:00:05", out seconds));
            Assert.False(RelevanceUtil.ParseInterval("1 day -00:00:05", out seconds));
        }

        [Fact]
        public void ParseDateTimeKeepsSqlSmallDateTimeRange()
        {
            DateTime t;
            Assert.True(RelevanceUtil.ParseDateTime("Mon, 05 Jan 2009 10:00:00 +02:00", out t));
            // The +02:00 offset is removed, giving 08:00 UTC.
            Assert.Equal(new DateTime(2009, 1, 5, 8, 0, 0, DateTimeKind.Utc), t);
            // Dates below and above the accepted range fail, as does free text.
            Assert.False(RelevanceUtil.ParseDateTime("Sun, 01 Jan 1899 00:00:00 +00:00", out t));
            Assert.False(RelevanceUtil.ParseDateTime("Sun, 01 Jan 2079 00:00:00 +00:00", out t));
            Assert.False(RelevanceUtil.ParseDateTime("yesterday", out t));
        }
    }
}
