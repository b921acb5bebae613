/*
 * Turns per-computer package listings into tab-separated output files. Write splits each value
 * into lines and builds a name from each line. It then writes a row when PkgMap resolves that name
 * to an id, or records the name once as unknown. Every computer with a non-empty line is
 * remembered. Finish must come last: it writes the remembered computer ids and closes all three
 * writers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QUABEVIA
{
    public class PackagesWriter : ITransformWriter
    {
        PackageMap PkgMap;
        StreamWriter PackagesFile, PackagesComputerIDsFile;
        StreamWriter UnknownPackagesFile;

        /// <summary>
        /// Both dictionaries serve as sets; only their keys are read.
        /// </summary>
        Dictionary<long, bool> AffectedComputers = new Dictionary<long, bool>();
        Dictionary<string, bool> UnknownPackages = new Dictionary<string, bool>();

        bool isClosedFlag = false;

        public PackagesWriter(string outputDirectory, PackageMap pkgmap)
        {
            PkgMap = pkgmap;
            PackagesFile = new StreamWriter(Path.Combine(outputDirectory, "packages.csv"));
            PackagesComputerIDsFile = new StreamWriter(Path.Combine(outputDirectory, "packages_computer_ids.csv"));
            UnknownPackagesFile = new StreamWriter(Path.Combine(outputDirectory, "unknown_packages.csv"));
        }

        public long GetAffectedComputersCount()
        {
            return AffectedComputers.Count;
        }

        #region ITransformWriter Members

        public void Write(long computerID, string value, bool isError, object arg)
        {
            if (isError) return; //skip

            // arg must be a boxed long property id, or this cast throws.
            var propertyID = (long)arg;

            // Matched ids are deduplicated only within this one call, so the same package in a
            // later call is written again.
            var packages = new Dictionary<Guid, bool>();
            Guid foundPackageID;

            foreach (var packageInfo in RelevanceUtil.SplitPropertyValues(value))
            {
                foundPackageID = Guid.Empty;
                var splitElements = packageInfo.Split(new[] {"--|||---"}, StringSplitOptions.None);
                // Joins the first two separator-delimited parts, so "Foo--|||---1.2" becomes "Foo
                // - 1.2" and any further parts are dropped. A line without the separator is used
                // whole.
                var packageName = splitElements.Length >= 2 ? splitElements[0] + " - " + splitElements[1] : packageInfo;

                if (packageName.Length == 0)
                    continue;

                // The computer counts as affected even when its package turns out to be unknown.
                AffectedComputers[computerID] = true;

                if (PkgMap.Match(packageName, ref foundPackageID))
                {
                    if (!packages.ContainsKey(foundPackageID))
                    {
                        packages[foundPackageID] = true;

                        writePackage(computerID, foundPackageID, propertyID, packageName);
                    }
                    continue;
                }
                else if (!UnknownPackages.ContainsKey(packageName))
                {
                    UnknownPackages[packageName] = true;
                    writeUnknownPackage(packageName, propertyID);
                }
            }
        }

        void writePackage(long computerID, Guid packageID, long propertyID, string packageName)
        {

            PackagesFile.Write(computerID + "\t" + packageID + "\t" + propertyID + "\t" + packageName + "\n");
        }

        public void Finish()
        {
            // The flag turns later Finish calls into no-ops once the files are closed.
            if (!isClosedFlag)
            {
                writeAffectedComputerIDs();

                PackagesFile.Close();
                PackagesComputerIDsFile.Close();
                UnknownPackagesFile.Close();

                isClosedFlag = true;
            }
        }

        void writeUnknownPackage(string packageName, long propertyID)
        {
            // Embedded quotes are doubled inside the quoted name, so a"b is written as "a""b".
            UnknownPackagesFile.Write("\"" + packageName.Replace("\"", "\"\"") + "\"\t" + propertyID + "\n");
        }

        void writeAffectedComputerIDs()
        {
            foreach (var computerID in AffectedComputers.Keys)
                PackagesComputerIDsFile.Write(computerID + "\n");
        }
        #endregion
    }
}
