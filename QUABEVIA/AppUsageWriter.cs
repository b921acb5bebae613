using System;
using System.Data.OleDb;
using System.Collections.Generic;
using System.IO;
using System.Resources;

namespace QUABEVIA
{
    ///	<summary>
    ///	Writes app usage rows to a file path provided at construction. Must be
    ///	given the filepath having already created its directory. Must be closed
    ///	when done writing, see Finish.
    ///	</summary>
    public class AppUsageWriter : ITransformWriter
    {
        /// <summary>
        /// One row per parsed usage entry, pipe-separated, for every computer in AffectedComputers.
        /// </summary>
        private StreamWriter AppUsageFile;
        private StreamWriter AppUsageComputerIDsFile;
        /// <summary>
        /// Used as a set of computer IDs: the value is always true and only the keys are read.
        /// </summary>
        private Dictionary<long, bool> AffectedComputers;

        private bool isClosedFlag;

        ///	<summary>
        ///	Constructs a new writer to the given file path.
        ///	</summary>
        public AppUsageWriter(string outputDirectory)
        {
            AppUsageFile = new StreamWriter(Path.Combine(outputDirectory, "app_usage.csv"));
            AppUsageComputerIDsFile = new StreamWriter(Path.Combine(outputDirectory, "app_usage_computer_ids.csv"));
            AffectedComputers = new Dictionary<long, bool>();

            isClosedFlag = false;
        }

        ///	<summary>
        ///	Returns the number of computers with app_usage.
        ///	</summary>
        public long GetAffectedComputersCount()
        {
            return AffectedComputers.Count;
        }

        #region ITransformWriter Members

        ///	<summary>
        ///	Parses and writes the new app usage information.
        ///	</summary>
        public void Write(
            Int64 computerID,
            String value,
            Boolean isError,
            Object arg)
        {
            // Error results are dropped entirely, so the computer is neither written nor counted
            // as affected.
            if (isError)
            {
                return;
            }

            // Marked before parsing, so a computer whose value yields no entries still has its ID
            // written to the computer IDs file.
            AffectedComputers[computerID] = true;
            foreach (AppUsageEntry usage in
                AppUsageParser.ParseString(value, computerID))
            {
                WriteAppUsage(computerID, usage);
            }
        }

        ///	<summary>
        ///	Writes the affected computers and closes the files. Must be called
        ///	when done writing.
        ///	</summary>
        public void Finish()
        {
            // Calling Finish more than once is harmless: later calls do nothing. The IDs must be
            // written before the files are closed.
            if (!isClosedFlag)
            {
                writeAffectedComputerIDs();
                AppUsageFile.Close();
                AppUsageComputerIDsFile.Close();

                isClosedFlag = true;
            }
        }

        #endregion

        private void WriteAppUsage(long computerID, AppUsageEntry entry)
		{
			// Fields in order: computer ID, exe name, first used, last used, total runs, total
			// time. Lines end with '\n' only.
			AppUsageFile.Write(
                computerID.ToString() + "|" + 
                entry.exe_name + '|' +
                entry.first_used.ToString() + '|' +
                entry.last_used.ToString() + '|' +
                entry.total_runs.ToString() + '|' +
                entry.total_time.ToString() + '\n');
		}

        private void writeAffectedComputerIDs()
        {
					Console.WriteLine("writeAffectedComputerIDs()");
            // IDs come out in dictionary order, not sorted; each appears once.
            foreach (long cid in AffectedComputers.Keys)
            {
                this.AppUsageComputerIDsFile.Write(cid.ToString() + "\n");
            }
        }
    }
}
