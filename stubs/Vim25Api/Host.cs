// Stands in for the vSphere web-service proxy (Vim25Api): the host, datastore and performance data objects.

namespace Vim25Api
{
    public partial class HostConfigManager
    {
        public ManagedObjectReference datastoreSystem;
        public ManagedObjectReference storageSystem;
    }

    public partial class HostListSummary
    {
        public HostHardwareSummary hardware;
        public HostRuntimeInfo runtime;
        public HostConfigSummary config;
    }

    public partial class HostRuntimeInfo
    {
        public HostSystemPowerState powerState;
        public bool inMaintenanceMode;
    }

    public partial class HostConfigSummary
    {
        public AboutInfo product;
    }

    public partial class HostHardwareSummary
    {
        public string cpuModel;
        public short numCpuCores;
        public short numCpuPkgs;
    }

    public partial class HostMountInfo
    {
    }

    public partial class DatastoreHostMount
    {
    }

    public partial class DatastoreSummary
    {
    }

    public partial class PerfCounterInfo
    {
    }

    public partial class PerfQuerySpec
    {
    }

    public partial class PerfEntityMetricBase
    {
    }

    public partial class PerfEntityMetric : PerfEntityMetricBase
    {
    }

    public partial class PerfInterval
    {
    }

    public partial class PerfMetricSeries
    {
    }

    public partial class PerfMetricIntSeries : PerfMetricSeries
    {
    }

    public partial class PerfProviderSummary
    {
    }

    public partial class PerfSampleInfo
    {
    }

    public partial class PerfMetricId
    {
    }

    public partial class KeyAnyValue
    {
    }
}
