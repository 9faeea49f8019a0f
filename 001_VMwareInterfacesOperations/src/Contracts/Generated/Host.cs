// The contract mirrors of the Vim25Api types: the host, datastore and performance data objects.

using System;
using VMware.Interfaces.Models;

namespace VMware.Interfaces.Contracts.Generated
{
    public class HostConfigSummary
    {
    }

    /// <summary>
    /// Fields line up with CpuInfo: CpuModel to ModelName, NumCpuCores to TotalNumCores, NumCpuPkgs
    /// to NumSockets; the counts are short on both sides, so copying needs no cast.
    /// </summary>
    public class HostHardwareSummary
    {
        public string CpuModel { get; set; }
        public short NumCpuCores { get; set; }
        public short NumCpuPkgs { get; set; }
    }

    public class HostMountInfo
    {
        public string Path { get; set; }
        public bool Mounted { get; set; }
    }

    /// <summary>
    /// Pairs a host reference in Key with the datastore's mount path and state on that host.
    /// </summary>
    public class DatastoreHostMount
    {
        public IManagedObjectReference Key { get; set; }
        public HostMountInfo MountInfo { get; set; }
    }

    public class DatastoreSummary
    {
        public string Name { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Capacity and FreeSpace share a unit, so used space is Capacity minus FreeSpace: 500 and
        /// 120 give 380.
        /// </summary>
        public long Capacity { get; set; }
        public long FreeSpace { get; set; }
        public string Type { get; set; }
    }

    public class PerfCounterInfo
    {
        /// <summary>
        /// The counter id that PerfMetricId.CounterId refers to when building a query or reading
        /// its series.
        /// </summary>
        public int Key { get; set; }
        public ElementDescription NameInfo { get; set; }
        public ElementDescription GroupInfo { get; set; }
        public ElementDescription UnitInfo { get; set; }
        public PerfSummaryType RollupType { get; set; }
        public int Level { get; set; }
    }

    public class PerfQuerySpec
    {
        public IManagedObjectReference Entity { get; set; }
        /// <summary>
        /// Nullable members left null leave that limit out of the query.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int? MaxSample { get; set; }
        public PerfMetricId[] MetricId { get; set; }
        public int? IntervalId { get; set; }
    }

    public class PerfEntityMetricBase
    {
        public IManagedObjectReference Entity { get; set; }
    }

    public class PerfEntityMetric : PerfEntityMetricBase
    {
        /// <summary>
        /// SampleInfo and each series run in parallel: the i-th number of a PerfMetricIntSeries
        /// belongs to SampleInfo[i], so 3 samples mean 3 values per series.
        /// </summary>
        public PerfSampleInfo[] SampleInfo { get; set; }
        public PerfMetricSeries[] Value { get; set; }
    }

    public class PerfInterval
    {
        public int Key { get; set; }
        public int SamplingPeriod { get; set; }
        public string Name { get; set; }
        public int Length { get; set; }
        public int Level { get; set; }
        public bool Enabled { get; set; }
    }

    public class PerfMetricSeries
    {
        public PerfMetricId Id { get; set; }
    }

    public class PerfMetricIntSeries : PerfMetricSeries
    {
        public long[] Value { get; set; }
    }

    public class PerfProviderSummary
    {
        public IManagedObjectReference Entity { get; set; }
        public bool CurrentSupported { get; set; }
        public bool SummarySupported { get; set; }
        /// <summary>
        /// Nullable, so an absent rate is not taken for 0.
        /// </summary>
        public int? RefreshRate { get; set; }
    }

    public class PerfSampleInfo
    {
        public DateTime Timestamp { get; set; }
        public int Interval { get; set; }
    }

    public class PerfMetricId
    {
        public int CounterId { get; set; }
        public string Instance { get; set; }
    }

    public class KeyAnyValue
    {
    }
}
