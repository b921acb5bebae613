// Plays SQL Server's part for LicenseCubeRollup.dll outside SQL Server, on values from the command line:
// runs its aggregates as SQL Server runs a Format.UserDefined aggregate (Init, Accumulate each value of a
// group, Write the state and Read it back into a fresh instance, Merge two groups, Terminate) and calls its
// scalar functions. The procedures need SQL Server's context connection and are not run here.
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using Microsoft.SqlServer.Server;

namespace LicenseCubeRollupExample
{
    public class Program
    {
        static string usage = "Usage: LicenseCubeRollupExample commajoin <value>... | sumdistinct <id:value>... | " +
            "qsmatch <candidate> <abbreviation> | headtailmerge <head> <tail>   (NULL stands for a null value)";

        static int Main(string[] args)
        {
            // This holds everything after the command word. Math.Max keeps an empty argument list
            // from asking for a length of -1.
            string[] values = new string[Math.Max(0, args.Length - 1)];
            if (args.Length > 0) Array.Copy(args, 1, values, 0, values.Length);
            // Commands match case-insensitively. No command, an unknown one or a wrong value count
            // all reach the usage text and exit code 1.
            switch (args.Length == 0 ? "" : args[0].ToLower())
            {
                case "commajoin":
                    Console.WriteLine(CommaJoinOf(values));
                    return 0;
                case "sumdistinct":
                    Console.WriteLine(SumDistinctOf(values));
                    return 0;
                case "qsmatch":
                    if (values.Length != 2) break;
                    Console.WriteLine(UserDefinedFunctions.QSMatch(Value(values[0]), Value(values[1])));
                    return 0;
                case "headtailmerge":
                    if (values.Length != 2) break;
                    Console.WriteLine(UserDefinedFunctions.HeadTailMerge(Value(values[0]), Value(values[1])));
                    return 0;
            }
            Console.WriteLine(usage);
            return 1;
        }

        // The values split into two groups, as a parallel plan would.
        public static SqlString CommaJoinOf(string[] values)
        {
            CommaJoin first = new CommaJoin(), second = new CommaJoin();
            first.Init();
            second.Init();
            for (int i = 0; i < values.Length; i++)
            {
                // The first group takes the larger half: with 5 values, indexes 0 to 2 go to first
                // and 3 to 4 go to second.
                if (i < (values.Length + 1) / 2) first.Accumulate(Value(values[i]));
                else second.Accumulate(Value(values[i]));
            }
            // Both groups go through Write and Read before Merge, so anything the serialized state
            // loses shows up in the result.
            CommaJoin result = Reread(first);
            result.Merge(Reread(second));
            return result.Terminate();
        }

        public static SqlDouble SumDistinctOf(string[] pairs)
        {
            SumDistinct first = new SumDistinct(), second = new SumDistinct();
            first.Init();
            second.Init();
            for (int i = 0; i < pairs.Length; i++)
            {
                IDValuePair pair = IDValuePair.Null;
                // Pairs are written id:value. The value parses with the invariant culture, so
                // 2:1.5 reads the same under any locale.
                string[] idValue = pairs[i].Split(':');
                if (pairs[i] != "NULL")
                    pair = UserDefinedFunctions.MakeIDValuePair(long.Parse(idValue[0]), double.Parse(idValue[1], CultureInfo.InvariantCulture));
                if (i < (pairs.Length + 1) / 2) first.Accumulate(pair);
                else second.Accumulate(pair);
            }
            SumDistinct result = Reread(first);
            result.Merge(Reread(second));
            return result.Terminate();
        }

        // Writes an aggregate's state and reads it into a fresh instance.
        public static T Reread<T>(T aggregate) where T : IBinarySerialize, new()
        {
            MemoryStream state = new MemoryStream();
            aggregate.Write(new BinaryWriter(state));
            // Rewind so the reader starts at the state just written.
            state.Position = 0;
            T fresh = new T();
            fresh.Read(new BinaryReader(state));
            return fresh;
        }

        static SqlString Value(string value)
        {
            // The literal NULL is the only way to pass a null value from the command line.
            return value == "NULL" ? SqlString.Null : new SqlString(value);
        }
    }
}
