/*
 * Exercises the license-cube rollup code in three ways. The example program's entry point is run
 * with Console.Out redirected, the aggregates are driven through Init, Accumulate and Terminate
 * plus a write-and-read round trip via Program.Reread, and Rollup's records are copied into
 * SqlDataRecords of a fixed column layout. Parallel runs are off for the whole assembly because
 * Run swaps the process-wide console writer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Reflection;
using Microsoft.SqlServer.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseCubeRollup.Tests
{
    public class ExampleTests
    {
        // Runs the example, which plays SQL Server's part, and returns what it printed.
        static string Run(params string[] args)
        {
            // The writer is restored in finally, so an entry point that throws still leaves later
            // tests printing to the real console.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Main receives args as its single string[] parameter, and an exception inside it
            // reaches the test wrapped in TargetInvocationException.
            try { Assembly.Load("LicenseCubeRollupExample").EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(console); }
            return output.ToString().Trim();
        }

        /// <summary>
        /// Each row gives the expected printout, then the aggregate or function name and its
        /// inputs. For sumdistinct, id 1 keeps its first value 2.5 and 1:7 is dropped, so 2.5 + 1 +
        /// 0.5 = 4; commajoin skips the NULL.
        /// </summary>
        [Theory]
        [InlineData("a, b, c", "commajoin", "a", "NULL", "b", "c")]
        [InlineData("4", "sumdistinct", "1:2.5", "2:1", "1:7", "3:0.5")]
        [InlineData("0.91875", "qsmatch", "Microsoft Office", "mic")]
        [InlineData("MICROSOFT OFFICE 2007", "headtailmerge", "Microsoft Office", "office 2007")]
        public void RunsEachAggregateAndFunctionAsSqlServerDoes(string expected, params string[] args)
        {
            Assert.Equal(expected, Run(args));
        }
    }

    public class AggregateTests
    {
        [Fact]
        public void CommaJoinIsNullWhenEmptyAndWritesAtMost4000Characters()
        {
            CommaJoin join = new CommaJoin();
            join.Init();
            // With nothing accumulated, Terminate gives SQL NULL rather than an empty string.
            Assert.True(join.Terminate().IsNull);
            join.Accumulate(new SqlString(new string('x', 5000)));
            Assert.Equal(5000, join.Terminate().Value.Length);
            // The in-memory result keeps all 5000 characters, but only 3998 come back after the
            // write-and-read round trip.
            Assert.Equal(3998, LicenseCubeRollupExample.Program.Reread(join).Terminate().Value.Length);
        }

        [Fact]
        public void SumDistinctCountsEachIdOnceAndKeepsItsSumAcrossWriteAndRead()
        {
            SumDistinct sum = new SumDistinct();
            sum.Init();
            Assert.True(sum.Terminate().IsNull);
            // Only id 1's first value, 2.5, counts and the later 9 is ignored; IDValuePair.Null
            // adds nothing and id 2 adds 0.25, giving 2.75, which survives Reread unchanged.
            sum.Accumulate(UserDefinedFunctions.MakeIDValuePair(1, 2.5));
            sum.Accumulate(UserDefinedFunctions.MakeIDValuePair(1, 9));
            sum.Accumulate(IDValuePair.Null);
            sum.Accumulate(UserDefinedFunctions.MakeIDValuePair(2, 0.25));
            Assert.Equal(2.75, sum.Terminate().Value);
            Assert.Equal(2.75, LicenseCubeRollupExample.Program.Reread(sum).Terminate().Value);
        }
    }

    public class FunctionTests
    {
        [Fact]
        public void QSMatchScoresPrefixesAboveLaterWordsAndMissingLettersAtZero()
        {
            // A prefix of the first word scores 0.91875, above 0.896875 for a prefix of the second
            // word. An empty query scores 0.9, and a missing letter or a null on either side
            // scores 0. The third argument compares to six decimal places.
            Assert.Equal(0.91875, UserDefinedFunctions.QSMatch("Microsoft Office", "mic").Value, 6);
            Assert.Equal(0.896875, UserDefinedFunctions.QSMatch("Microsoft Office", "off").Value, 6);
            Assert.Equal(0.0, UserDefinedFunctions.QSMatch("Microsoft Office", "z").Value);
            Assert.Equal(0.9, UserDefinedFunctions.QSMatch("Microsoft Office", "").Value);
            Assert.Equal(0.0, UserDefinedFunctions.QSMatch("Nullsoft Winamp", SqlString.Null).Value);
            Assert.Equal(0.0, UserDefinedFunctions.QSMatch(SqlString.Null, "nu").Value);
        }

        [Fact]
        public void HeadTailMergeJoinsOnTheOverlap()
        {
            // The head's leading space is trimmed, the shared "Office" is merged once ignoring
            // case, and the result is upper-cased. With no overlap the parts are joined by a
            // space, a null head leaves the trimmed tail, and two nulls give an empty string.
            Assert.Equal("MICROSOFT OFFICE 2007", UserDefinedFunctions.HeadTailMerge(" Microsoft Office", "Office 2007").Value);
            Assert.Equal("OFFICE 2007", UserDefinedFunctions.HeadTailMerge("Office", "office 2007").Value);
            Assert.Equal("ADOBE READER", UserDefinedFunctions.HeadTailMerge("Adobe", "Reader").Value);
            Assert.Equal("READER", UserDefinedFunctions.HeadTailMerge(SqlString.Null, " reader ").Value);
            Assert.Equal("", UserDefinedFunctions.HeadTailMerge(SqlString.Null, SqlString.Null).Value);
        }
    }

    public class RollupTests
    {
        /// <summary>
        /// Ordinals matter: Records reads the name at 1, and the test reads the GUID at 0, counts
        /// at 2, 3, 4, 7 and 8, and averages at 5 and 6.
        /// </summary>
        static readonly SqlMetaData[] Columns =
        {
            new SqlMetaData("publisher_id", SqlDbType.UniqueIdentifier),
            new SqlMetaData("publisher", SqlDbType.NVarChar, 256),
            new SqlMetaData("total_computers", SqlDbType.BigInt),
            new SqlMetaData("total_runs", SqlDbType.BigInt),
            new SqlMetaData("total_time", SqlDbType.BigInt),
            new SqlMetaData("average_runs_per_day", SqlDbType.Real),
            new SqlMetaData("average_run_time", SqlDbType.Real),
            new SqlMetaData("last_used_interval_1", SqlDbType.BigInt),
            new SqlMetaData("last_used_interval_2", SqlDbType.BigInt)
        };

        static Dictionary<string, SqlDataRecord> Records(Rollup rollup)
        {
            Dictionary<string, SqlDataRecord> records = new Dictionary<string, SqlDataRecord>();
            foreach (RollupRecord r in rollup.allRecords())
            {
                SqlDataRecord rec = new SqlDataRecord(Columns);
                r.populateSqlDataRecord(rec, 2);
                // Records are keyed by publisher name, so two records with the same name would
                // leave only the last.
                records[rec.GetString(1)] = rec;
            }
            return records;
        }

        [Fact]
        public void CountsDistinctComputersAndTimeBucketsPerKey()
        {
            string office = Guid.NewGuid().ToString(), adobe = Guid.NewGuid().ToString();
            Rollup rollup = new Rollup();
            rollup.accumulate(new[] { office, "Office" }, 1, 2, 20, 1.0, 10.0, new[] { true, false });
            rollup.accumulate(new[] { office, "Office" }, 1, 3, 30, 3.0, 20.0, new[] { true, true });
            rollup.accumulate(new[] { office, "Office" }, 2, 1, 5, 2.0, 30.0, new[] { false, true });
            rollup.accumulate(new[] { adobe, "Adobe" }, 2, 0, 0, 0, 0, new[] { false, false });

            Dictionary<string, SqlDataRecord> records = Records(rollup);
            SqlDataRecord rec = records["Office"];
            Assert.Equal(new Guid(office), rec.GetGuid(0));
            // Office rows come from computers 1, 1 and 2, so 2 distinct computers; runs 2+3+1=6
            // and time 20+30+5=55. The first flag is true only for computer 1, giving 1, and the
            // second for computers 1 and 2, giving 2.
            Assert.Equal(new long[] { 2, 6, 55, 1, 2 }, new[] { rec.GetInt64(2), rec.GetInt64(3), rec.GetInt64(4), rec.GetInt64(7), rec.GetInt64(8) });
            // The averages are the means of the three rows: (1+3+2)/3 = 2 and (10+20+30)/3 = 20.
            Assert.Equal(2.0f, rec.GetFloat(5));
            Assert.Equal(20.0f, rec.GetFloat(6));

            rec = records["Adobe"];
            Assert.Equal(new long[] { 1, 0, 0, 0, 0 }, new[] { rec.GetInt64(2), rec.GetInt64(3), rec.GetInt64(4), rec.GetInt64(7), rec.GetInt64(8) });
            // With only zero inputs, the averages stay DBNull rather than 0, while the computer
            // count is still 1.
            Assert.True(rec.IsDBNull(5));
            Assert.True(rec.IsDBNull(6));
        }
    }
}
