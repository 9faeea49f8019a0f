// Stands in for the vSphere web-service proxy (Vim25Api): the host, datastore and performance data objects.

using System;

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
        public string path;
        /// <summary>
        /// The vSphere HostMountInfo also has accessMode, which this stub leaves out.
        /// </summary>
        public bool mounted;
    }

    public partial class DatastoreHostMount
    {
        public ManagedObjectReference key;
        public HostMountInfo mountInfo;
    }

    public partial class DatastoreSummary
    {
        public string name;
        public string url;
        public long capacity;
        public long freeSpace;
        /// <summary>
        /// This summary lacks the vSphere fields datastore, accessible, multipleHostAccess,
        /// uncommitted and maintenanceMode.
        /// </summary>
        public string type;
    }

    public partial class PerfCounterInfo
    {
        public int key;
        public ElementDescription nameInfo;
        public ElementDescription groupInfo;
        public ElementDescription unitInfo;
        public PerfSummaryType rollupType;
        public int level;
    }

    public partial class PerfQuerySpec
    {
        public ManagedObjectReference entity;
        public DateTime? startTime;
        public DateTime? endTime;
        public int? maxSample;
        public PerfMetricId[] metricId;
        public int? intervalId;
    }

    public partial class PerfEntityMetricBase
    {
        public ManagedObjectReference entity;
    }

    public partial class PerfEntityMetric : PerfEntityMetricBase
    {
        public PerfSampleInfo[] sampleInfo;
        public PerfMetricSeries[] value;
    }

    public partial class PerfInterval
    {
        public int key;
        public int samplingPeriod;
        public string name;
        public int length;
        public int level;
        public bool enabled;
    }

    public partial class PerfMetricSeries
    {
        public PerfMetricId id;
    }

    public partial class PerfMetricIntSeries : PerfMetricSeries
    {
        public long[] value;
    }

    public partial class PerfProviderSummary
    {
        public ManagedObjectReference entity;
        public bool currentSupported;
        public bool summarySupported;
        public int? refreshRate;
    }

    public partial class PerfSampleInfo
    {
        public DateTime timestamp;
        public int interval;
    }

    public partial class PerfMetricId
    {
        public int counterId;
        public string instance;
    }

    public partial class KeyAnyValue
    {
    }
}
