/*
 * Writes property values to two tab-separated files. properties.csv holds one line per value, and
 * properties_computer_ids.csv lists each computer and property pair that was written. Write
 * appends a value line at once and remembers the pair in memory. Finish writes the remembered
 * pairs and closes both files, once.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QUABEVIA
{
    public class PropertiesWriter : ITransformWriter
    {
        private StreamWriter PropertiesFile;
        private StreamWriter PropertiesComputerIDsFile;
        private Dictionary<long, List<long>> AffectedComputers;
        private bool isClosedFlag;

        public PropertiesWriter(string outputDirectory)
        {
            AffectedComputers = new Dictionary<long, List<long>>();
            PropertiesFile = new StreamWriter(Path.Combine(outputDirectory, "properties.csv"));
            PropertiesComputerIDsFile = new StreamWriter(Path.Combine(outputDirectory, "properties_computer_ids.csv"));
            this.isClosedFlag = false;
        }

        public void Write(long computerID, string value, bool isError, object arg)
        {
            // arg must be a boxed long; a boxed int fails this unboxing cast with
            // InvalidCastException.
            long propertyID = (long)arg;
            
            // Remember that we affected this computer's properties, so we know to load new values and set the 
            // last_seen field.
            if (!AffectedComputers.ContainsKey(computerID))
                AffectedComputers[computerID] = new List<long>();
            AffectedComputers[computerID].Add(propertyID);

            // Hopefully a rare occurence, trim the trailing newline.
            if (value.Length > 0 && value[value.Length - 1] == '\n')
                value = value.Substring(0, value.Length - 1);
            
            // Error results replace the text with <error>. value must not be null, because the
            // Length check above runs first.
            WritePropertyValue(computerID, propertyID, isError ? "<error>" : value);
        }

        public void Finish()
        {
            if (!this.isClosedFlag)
            {
                WriteAffectedComputers();
                PropertiesFile.Close();
                PropertiesComputerIDsFile.Close();
                this.isClosedFlag = true;
            }
        }

        protected void WritePropertyValue(long computerID, long propertyID, string value)
        {
            // The line starts with an empty field, then the two IDs, then the value in double
            // quotes with inner quotes doubled. Truncation to 8000 characters happens before the
            // doubling, so the written text can be longer than that. For example, computer 42,
            // property 7 and value a"b give tab 42 tab 7 tab "a""b".
            PropertiesFile.Write("\t" + computerID.ToString() + "\t" + propertyID.ToString() + "\t\"" + value.Substring(0, Math.Min(value.Length, 8000)).Replace("\"", "\"\"") + "\"\n");
        }

        protected void WriteAffectedComputers()
        {
            foreach (KeyValuePair<long, List<long>> kvp in AffectedComputers)
            {
                long computerID = kvp.Key;

                foreach (long propertyID in kvp.Value)
                {
                    // Each pair is written as computer ID, tab, property ID. A pair recorded twice
                    // is written twice.
                    PropertiesComputerIDsFile.Write(computerID.ToString() + "\t" + propertyID + "\n");
                }
            }
        }
    }
}
