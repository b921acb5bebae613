/*
 * Runs solution programs inside the test process, so Console.Out and Environment.ExitCode are
 * shared with every test. Parallel runs are off for the assembly, and both values are put back in
 * finally even when Main throws.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUABEVIA.Tests
{
    // Runs a program of the solution through its own Main and returns what it printed; ExitCode holds the exit code it set.
    public static class Programs
    {
        public static int ExitCode;

        public static string Run(string assembly, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assembly.Load(assembly).EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                ExitCode = Environment.ExitCode;
                // Resetting to 0 keeps one program's failure code from reaching later runs or the
                // test host's own exit code.
                Environment.ExitCode = 0;
            }
            return output.ToString();
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void TestLexerBuildsItsLexerAndEnds()
        {
            // An empty printout is the expected result.
            Assert.Equal("", Programs.Run("TestLexer"));
        }

        [Fact]
        public void BulkloadPrintsUsageWithoutArgumentsOrLogin()
        {
            Assert.StartsWith("Usage: bulkload <file>", Programs.Run("bulkload"));
            // Four positional arguments without -U and -P still give the usage text.
            Assert.StartsWith("Usage: bulkload <file>", Programs.Run("bulkload", "f.txt", "srv", "db", "t"));
        }

        [Fact]
        public void BulkloadReportsMissingFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "no_such_file.txt");
            Assert.Equal("File " + file + " does not exist!", Programs.Run("bulkload", file, "srv", "db", "t", "-U", "sa", "-P", "pw").Trim());
        }
    }
}
