using LicenseCubeRollup;
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;

/// <summary>
/// Represents a record of license cube usage.
/// </summary>
public class RollupRecord {
    /// <summary>
    /// Totals for one key combination, built up row by row and written out as one result row.
    /// </summary>
    private String[] index;                 // Index of key columns
    private Int64 totalComputers;           // Count of distinct computers
    private Int64 totalRuns;                // Sum of total runs
    private Int64 totalTime;                // Sum of total time
    private Double avgRunsSum;              // Sum of avg runs
    private Double avgTimeSum;              // Sum of avg time
    private Int32 avgCount;                 // Number of averages
    private Int64[] timeBuckets;            // Time buckets
    private Int64[] lastComputerFlags;      // Flag indicating tha the last computer in the bucket was this computer
    private Int64 lastComputer;             // ID of last computer in rollup
    /// <summary>
    /// nBuckets fixes how many entries every later accumulate call reads from its recTimeBuckets
    /// array.
    /// </summary>
    public RollupRecord(String[] index, Int32 nBuckets) {
        this.index = index;
        this.totalComputers = 0;
        this.totalRuns = 0;
        this.totalTime = 0;
        this.avgRunsSum = 0;
        this.avgTimeSum = 0;
        this.avgCount = 0;
        this.timeBuckets = new Int64[nBuckets];
        this.lastComputerFlags = new Int64[nBuckets];
        this.lastComputer = 0;
    }
    // Accumulate interval usage in this aggregation
    public void accumulate(Int64 computerID, Int64 recTotalRuns, Int64 recTotalTime, Double recAvgRuns, Double recAvgTime, Boolean[] recTimeBuckets) {
        // Count distinct computers - relies upon fact that usage recs for a computer are committed at same time
        if (this.lastComputer != computerID) {
            // Rows for computers 5, 7, 5 in that order count 3 computers, not 2.
            this.totalComputers++;
            this.lastComputer = computerID; 
        }
        for (Int32 i=0; i<this.timeBuckets.Length; i++) {
            // A bucket counts a computer once per run of its consecutive rows, tracked separately
            // for each bucket.
            if (this.lastComputerFlags[i] != computerID && recTimeBuckets[i]) {
                this.timeBuckets[i]++;
                this.lastComputerFlags[i] = computerID;
            }
        }
        this.totalRuns += recTotalRuns;
        this.totalTime += recTotalTime;
        // Rows with zero runs add to the totals but not to the averages: averages 4 and 2 plus a
        // zero-run row give 3.
        if (recTotalRuns != 0) {
            this.avgRunsSum += recAvgRuns;
            this.avgTimeSum += recAvgTime;
            this.avgCount++;
        }
    }
    // Populate row for output
    public void populateSqlDataRecord(SqlDataRecord rec, Int32 statsOffset) {
        // Key columns fill fields from 0. The stats start at statsOffset: computers, runs, time,
        // two averages, then one field per bucket.
        Int32 i = 0;
        for (; i < this.index.Length; i++) {
            // Key text for a GUID column must parse as a GUID, or the Guid constructor throws.
            if (rec.GetSqlFieldType(i).FullName == "System.Data.SqlTypes.SqlGuid") {
                rec.SetGuid(i, new Guid(this.index[i]));
            } else {
                rec.SetString(i, this.index[i]);
            }
        }
        i = statsOffset;
        rec.SetInt64(i++, this.totalComputers);
        rec.SetInt64(i++, this.totalRuns);
        rec.SetInt64(i++, this.totalTime);
        if (avgCount != 0) {
            // This is an unweighted mean of per-row averages, narrowed to Single for SetFloat.
            rec.SetFloat(i++, (Single)(this.avgRunsSum / this.avgCount));
            rec.SetFloat(i++, (Single)(this.avgTimeSum / this.avgCount));
        } else {
            rec.SetValue(i++, null);
            rec.SetValue(i++, null);
        }
        for (Int32 j = 0; j < this.timeBuckets.Length; j++) {
            rec.SetInt64(i++, this.timeBuckets[j]);
        }
    }
}

/// <summary>
/// Represents the result of a computer rollup
/// </summary>
public class Rollup {
    private Dictionary<String, RollupRecord> records;   // All aggregation records
    public Rollup() {
        this.records = new Dictionary<String, RollupRecord>();
    }
    // Accessor for all records aggregated
    public Dictionary<string,RollupRecord>.ValueCollection allRecords() {
        return this.records.Values;
    }
    // Accumulate interval usage in the aggregation
    public RollupRecord accumulate(String[] index, Int64 computerID, Int64 totalRuns, Int64 totalTime, Double avgRuns, Double avgTime, Boolean[] timeBuckets) {
        // Keys are joined with tabs, so two indexes whose joined text is equal share one record.
        String key = String.Join("\t", index);
        RollupRecord rec;
        if (!this.records.TryGetValue(key, out rec)) {
            // The first row of a key sets that record's bucket count.
            rec = new RollupRecord(index, timeBuckets.Length);
            this.records[key] = rec;
        }
        rec.accumulate(computerID, totalRuns, totalTime, avgRuns, avgTime, timeBuckets);
        return rec;
    }
}

/// <summary>
/// Sum aggregation that adds a `double` value for each distinct key to the total
/// </summary>
[Serializable]
[SqlUserDefinedAggregate(
    Format.UserDefined, // Binary serialization is required to persist incremental state
    IsInvariantToDuplicates = true, // Different double values for the same key will be ignored
    IsInvariantToNulls = true, // Nulls will be factored out in aggregation process
    IsInvariantToOrder = true, // Order of values for each key won't matter
    IsNullIfEmpty = true, // Return null if no rows are aggregated
    MaxByteSize = 8000 // Max byte size is 8K for SQL 2005 upper bound
)]
public struct SumDistinct:IBinarySerialize {
    public Dictionary<SqlInt64,SqlDouble> dict;
    public void Init() {
        this.dict = new Dictionary<SqlInt64,SqlDouble>();
    }
    public void Accumulate(IDValuePair pair) {
        // The first value seen for an id wins: (1, 2.0), (1, 5.0), (2, 3.0) sum to 5.0.
        if (!pair.IsNull && !this.dict.ContainsKey(pair.id)) {
            this.dict[pair.id] = pair.value;
        }
    }
    public void Merge(SumDistinct Group) {
        foreach (KeyValuePair<SqlInt64,SqlDouble> pair in Group.dict) {
            // On a shared id, the value already in this group is kept.
            if (!this.dict.ContainsKey(pair.Key)) this.dict[pair.Key] = pair.Value;
        }
    }
    public SqlDouble Terminate() {
        if (this.dict.Count == 0) {
            return SqlDouble.Null;
        }
        SqlDouble sum = 0;
        foreach (KeyValuePair<SqlInt64,SqlDouble> pair in this.dict) {
            sum += pair.Value;
        }
        return sum;
    }
    /// <summary>
    /// Read builds a new dictionary, so a deserialized instance needs no Init.
    /// </summary>
    public void Read(BinaryReader r) {
        this.dict = new Dictionary<SqlInt64, SqlDouble>();
        Int32 count = r.ReadInt32();
        for (Int32 i = 0; i < count; i++) {
            Int64 id = r.ReadInt64();
            Double value = r.ReadDouble();
            this.dict[id] = value;
        }
    }

    public void Write(BinaryWriter w) {
        // State is a 4-byte count followed by 12 bytes per id, so 8000 bytes hold at most 666 ids.
        w.Write(this.dict.Count);
        foreach (KeyValuePair<SqlInt64,SqlDouble> pair in this.dict) {
            w.Write((Int64)pair.Key);
            w.Write((Double)pair.Value);
        }
    }
}
