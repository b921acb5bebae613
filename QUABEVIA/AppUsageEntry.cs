/*
 * Record of one executable's use dates, run count and total time.
 */
using System;

public class AppUsageEntry
{
    public string exe_name;
    public DateTime first_used; 
    public DateTime last_used; 
    public long total_runs;
    public long total_time;
} 
