// The contract mirrors of the Vim25Api types: the host, datastore and performance data objects.

namespace VMware.Interfaces.Contracts.Generated
{
    public class HostConfigSummary
    {
    }

    public class HostHardwareSummary
    {
        public string CpuModel { get; set; }
        public short NumCpuCores { get; set; }
        public short NumCpuPkgs { get; set; }
    }

    public class HostMountInfo
    {
    }

    public class DatastoreHostMount
    {
    }

    public class DatastoreSummary
    {
    }

    public class PerfCounterInfo
    {
    }

    public class PerfQuerySpec
    {
    }

    public class PerfEntityMetricBase
    {
    }

    public class PerfEntityMetric : PerfEntityMetricBase
    {
    }

    public class PerfInterval
    {
    }

    public class PerfMetricSeries
    {
    }

    public class PerfMetricIntSeries : PerfMetricSeries
    {
    }

    public class PerfProviderSummary
    {
    }

    public class PerfSampleInfo
    {
    }

    public class PerfMetricId
    {
    }

    public class KeyAnyValue
    {
    }
}
