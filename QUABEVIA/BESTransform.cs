/*
 * Routes property results to writers keyed by site, analysis and property ID. addTransformer
 * registers each property and builds the PropertySpec list that GetDesiredProperties returns.
 * transformAndWrite maps the source computer ID to a local ID and forwards the value. finish
 * closes each distinct writer once.
 */
using System;
using System.Collections.Generic;

namespace QUABEVIA
{
    public class BESTransformConfig
    {
        public ITransformWriter writer;
        /// <summary>
        /// Passed back unchanged to the writer with every value; PropertiesWriter unboxes it as a
        /// long.
        /// </summary>
        public object arg;

        public BESTransformConfig(ITransformWriter writer, object arg)
        {
            this.writer = writer;
            this.arg = arg;
        }
    }

    public class BESTransform
    {
        /// <summary>
        /// Keyed by the three IDs joined with spaces, so site 3, analysis 12, property 7 gives "3
        /// 12 7".
        /// </summary>
        private Dictionary<string, BESTransformConfig> transformers;
        private ComputerIDMap computerIDMap;
        private List<PropertySpec> desiredProperties;

        public BESTransform(ComputerIDMap computerIDMap)
        {
            this.computerIDMap = computerIDMap;
            this.transformers = new Dictionary<string, BESTransformConfig>();
            this.desiredProperties = new List<PropertySpec>();
        }

        public List<PropertySpec> GetDesiredProperties()
        {
            return this.desiredProperties;
        }

        public void addTransformer(int BESSiteID, int BESAnalysisID, int BESPropertyID, ITransformWriter transformer, object arg, bool requiresFullETL)
        {
            // Registering the same triple twice replaces the writer and argument but adds a second
            // PropertySpec.
            transformers[String.Format("{0} {1} {2}", BESSiteID, BESAnalysisID, BESPropertyID)] = new BESTransformConfig(transformer, arg);
            desiredProperties.Add(new PropertySpec(BESSiteID, BESAnalysisID, BESPropertyID, requiresFullETL));
        }

        public void transformAndWrite(long BESComputerID, int BESSiteID, int BESAnalysisID, int BESPropertyID, string value, bool isError)
        {
            if (!computerIDMap.ContainsKey(BESComputerID)) return; // skip this if the computer hasn't been added yet.
            
            // A triple that was never registered throws KeyNotFoundException here.
            BESTransformConfig transformer = transformers[String.Format("{0} {1} {2}", BESSiteID, BESAnalysisID, BESPropertyID)];
            long computerID = computerIDMap[BESComputerID];
            transformer.writer.Write(computerID, value, isError, transformer.arg);
        }

        public void finish()
        {
            // Used as a set: several properties can share one writer, and this makes Finish run
            // once per distinct writer.
            Dictionary<ITransformWriter, bool> hashmap = new Dictionary<ITransformWriter, bool>();
            foreach (BESTransformConfig t in transformers.Values)
            {
                if (!hashmap.ContainsKey(t.writer))
                {
                    hashmap[t.writer] = true;
                    t.writer.Finish();
                }
            }
        }
    }
}
