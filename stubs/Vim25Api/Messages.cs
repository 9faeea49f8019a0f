// Stands in for the vSphere web-service proxy (Vim25Api): the request and response messages of
// the operations that the library calls with a request object.
using System;

namespace Vim25Api
{
    public partial class RetrievePropertiesExRequest
    {
        public ManagedObjectReference _this;
        public PropertyFilterSpec[] specSet;
        public RetrieveOptions options;

        public RetrievePropertiesExRequest()
        {
        }

        public RetrievePropertiesExRequest(ManagedObjectReference _this, PropertyFilterSpec[] specSet, RetrieveOptions options)
        {
            this._this = _this;
            this.specSet = specSet;
            this.options = options;
        }
    }

    public partial class RetrievePropertiesExResponse
    {
        public RetrieveResult returnval;
    }

    public partial class CreateContainerViewRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference container;
        public string[] type;
        public bool recursive;

        public CreateContainerViewRequest()
        {
        }

        public CreateContainerViewRequest(ManagedObjectReference _this, ManagedObjectReference container, string[] type, bool recursive)
        {
            this._this = _this;
            this.container = container;
            this.type = type;
            this.recursive = recursive;
        }
    }

    public partial class CreateContainerViewResponse
    {
        public ManagedObjectReference returnval;
    }

    public partial class ReadNextTasksRequest
    {
        public ManagedObjectReference _this;
        public int maxCount;

        public ReadNextTasksRequest()
        {
        }

        public ReadNextTasksRequest(ManagedObjectReference _this, int maxCount)
        {
            this._this = _this;
            this.maxCount = maxCount;
        }
    }

    public partial class ReadNextTasksResponse
    {
        public TaskInfo[] returnval;
    }

    public partial class RetrieveEntityPermissionsRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference entity;
        public bool inherited;
    }

    public partial class RetrieveEntityPermissionsResponse
    {
        public Permission[] returnval;
    }

    public partial class HasPrivilegeOnEntityRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference entity;
        public string sessionId;
        public string[] privId;
    }

    public partial class HasPrivilegeOnEntityResponse
    {
        public bool[] returnval;
    }

    public partial class QueryAvailablePerfMetricRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference entity;
        public DateTime? beginTime;
        public DateTime? endTime;
        public int? intervalId;
    }

    public partial class QueryAvailablePerfMetricResponse
    {
        public PerfMetricId[] returnval;
    }

    public partial class QueryPerfRequest
    {
        public ManagedObjectReference _this;
        public PerfQuerySpec[] querySpec;

        public QueryPerfRequest()
        {
        }

        public QueryPerfRequest(ManagedObjectReference _this, PerfQuerySpec[] querySpec)
        {
            this._this = _this;
            this.querySpec = querySpec;
        }
    }

    public partial class QueryPerfResponse
    {
        public PerfEntityMetricBase[] returnval;
    }

    public partial class QueryPerfCounterByLevelRequest
    {
        public ManagedObjectReference _this;
        public int level;

        public QueryPerfCounterByLevelRequest()
        {
        }

        public QueryPerfCounterByLevelRequest(ManagedObjectReference _this, int level)
        {
            this._this = _this;
            this.level = level;
        }
    }

    public partial class QueryPerfCounterByLevelResponse
    {
        public PerfCounterInfo[] returnval;
    }

    public partial class ListProcessesInGuestRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference vm;
        public GuestAuthentication auth;
        public long[] pids;
    }

    public partial class ReadEnvironmentVariableInGuestRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference vm;
        public GuestAuthentication auth;
        public string[] names;
    }
}
