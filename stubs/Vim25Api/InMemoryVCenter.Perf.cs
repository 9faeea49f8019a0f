// In-memory stand-in for a vCenter server (a server that commands other machines, not rebuilt),
// for the library's example and tests. This file: performance counters, intervals and samples,
// permissions and privileges, virtual disk uuids and changed block tracking.
namespace Vim25Api
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public partial class InMemoryVCenter
    {
        private readonly List<PerfCounterInfo> counters = new List<PerfCounterInfo>();
        private readonly List<PerfInterval> intervals = new List<PerfInterval>();
        private readonly List<Sample> samples = new List<Sample>();

        // ------------------------------------------------------------------ performance

        /// <summary>Adds a counter such as (6, "cpu", "usagemhz", "megaHertz", level 1).</summary>
        public void AddPerfCounter(int key, string group, string name, string unit, int level = 1, PerfSummaryType rollup = PerfSummaryType.average)
        {
            counters.Add(new PerfCounterInfo
            {
                key = key,
                nameInfo = new ElementDescription { key = name, label = name, summary = name },
                groupInfo = new ElementDescription { key = group, label = group, summary = group },
                unitInfo = new ElementDescription { key = unit, label = unit, summary = unit },
                rollupType = rollup,
                level = level,
            });
        }

        /// <summary>Adds a historical interval such as (1, "Past day", 300, 86400).</summary>
        public void AddPerfInterval(int key, string name, int samplingPeriod, int length, int level = 1, bool enabled = true)
        {
            intervals.Add(new PerfInterval { key = key, name = name, samplingPeriod = samplingPeriod, length = length, level = level, enabled = enabled });
        }

        /// <summary>Records a sample of a counter for an entity ("" is the aggregate instance; interval 20 is real time).</summary>
        public void AddPerfSample(ManagedObjectReference entity, int counterId, DateTime timestamp, long value, string instance = "", int interval = 20)
        {
            samples.Add(new Sample { Entity = Get(entity), CounterId = counterId, Instance = instance ?? string.Empty, Time = timestamp, Value = value, Interval = interval });
        }

        /// <summary>The counters collected at the level: those whose level is at most the one asked.</summary>
        public QueryPerfCounterByLevelResponse QueryPerfCounterByLevel(QueryPerfCounterByLevelRequest request)
        {
            Get(request._this);
            if (request.level < 1 || request.level > 4)
            {
                throw Fault(new InvalidArgument { invalidProperty = "level" }, $"A specified parameter was not correct: level {request.level}");
            }

            return new QueryPerfCounterByLevelResponse { returnval = counters.Where(c => c.level <= request.level).Select(Clone).ToArray() };
        }

        /// <summary>
        /// For each spec, the entity's samples of the asked counters and instances ("*" = all), after
        /// startTime, up to endTime, of the interval, the last maxSample time stamps; a series holds -1
        /// where it has no sample at a time stamp.
        /// </summary>
        public QueryPerfResponse QueryPerf(QueryPerfRequest request)
        {
            Get(request._this);
            var result = new List<PerfEntityMetricBase>();
            foreach (var spec in request.querySpec ?? new PerfQuerySpec[0])
            {
                var entity = Get(spec.entity);
                var ids = spec.metricId ?? new PerfMetricId[0];
                var picked = samples.Where(s => s.Entity == entity
                        && (spec.startTime == null || s.Time > spec.startTime)
                        && (spec.endTime == null || s.Time <= spec.endTime)
                        && (spec.intervalId == null || s.Interval == spec.intervalId)
                        && (ids.Length == 0 || ids.Any(m => m.counterId == s.CounterId && (m.instance == "*" || (m.instance ?? string.Empty) == s.Instance))))
                    .ToList();
                var times = picked.Select(s => s.Time).Distinct().OrderBy(t => t).ToList();
                if (spec.maxSample > 0)
                {
                    times = times.Skip(Math.Max(0, times.Count - spec.maxSample.Value)).ToList();
                }

                picked = picked.Where(s => times.Contains(s.Time)).ToList();
                if (picked.Count == 0)
                {
                    continue;
                }

                result.Add(new PerfEntityMetric
                {
                    entity = entity.Ref,
                    sampleInfo = times.Select(t => new PerfSampleInfo { timestamp = t, interval = picked.First(s => s.Time == t).Interval }).ToArray(),
                    value = picked.GroupBy(s => new { s.CounterId, s.Instance }).Select(g => (PerfMetricSeries)new PerfMetricIntSeries
                    {
                        id = new PerfMetricId { counterId = g.Key.CounterId, instance = g.Key.Instance },
                        value = times.Select(t => g.FirstOrDefault(s => s.Time == t)?.Value ?? -1).ToArray(),
                    }).ToArray(),
                });
            }

            // As on the wire, a response with no entries carries no array.
            return new QueryPerfResponse { returnval = result.Count == 0 ? null : result.ToArray() };
        }

        /// <summary>Hosts and VMs have real-time (20 s) statistics; other entities only summaries.</summary>
        public PerfProviderSummary QueryPerfProviderSummary(ManagedObjectReference _this, ManagedObjectReference entity)
        {
            Get(_this);
            var e = Get(entity);
            bool realTime = e is Vm || e is Host;
            return new PerfProviderSummary { entity = e.Ref, currentSupported = realTime, summarySupported = true, refreshRate = realTime ? 20 : -1 };
        }

        /// <summary>The counter and instance pairs the entity has samples of in the time window and interval.</summary>
        public QueryAvailablePerfMetricResponse QueryAvailablePerfMetric(QueryAvailablePerfMetricRequest request)
        {
            Get(request._this);
            var e = Get(request.entity);
            var ids = samples.Where(s => s.Entity == e
                    && (request.beginTime == null || s.Time >= request.beginTime)
                    && (request.endTime == null || s.Time <= request.endTime)
                    && (request.intervalId == null || s.Interval == request.intervalId))
                .Select(s => new { s.CounterId, s.Instance }).Distinct()
                .Select(m => new PerfMetricId { counterId = m.CounterId, instance = m.Instance }).ToArray();
            return new QueryAvailablePerfMetricResponse { returnval = ids.Length == 0 ? null : ids };
        }

        private class Sample
        {
            internal Entity Entity { get; set; }

            internal int CounterId { get; set; }

            internal string Instance { get; set; }

            internal DateTime Time { get; set; }

            internal long Value { get; set; }

            internal int Interval { get; set; }
        }

        // ------------------------------------------------------------------ permissions

        /// <summary>The entity's own permissions and, when inherited, those of its parents that propagate.</summary>
        public RetrieveEntityPermissionsResponse RetrieveEntityPermissions(RetrieveEntityPermissionsRequest request)
        {
            Get(request._this);
            var e = Get(request.entity);
            var found = e.Permissions.ToList();
            for (var p = e.Parent; request.inherited && p != null; p = p.Parent)
            {
                found.AddRange(p.Permissions.Where(x => x.propagate));
            }

            return new RetrieveEntityPermissionsResponse { returnval = found.Select(Clone).ToArray() };
        }

        /// <summary>
        /// For each privilege, whether the session's user holds it on the entity: the user's permissions on
        /// the nearest level that has any (the entity, then its parents' propagating ones) decide.
        /// </summary>
        public HasPrivilegeOnEntityResponse HasPrivilegeOnEntity(HasPrivilegeOnEntityRequest request)
        {
            Get(request._this);
            var e = Get(request.entity);
            if (session == null || session.key != request.sessionId)
            {
                throw Fault(new InvalidArgument { invalidProperty = "sessionId" }, $"No session '{request.sessionId}'.");
            }

            var held = HeldPrivileges(e);
            return new HasPrivilegeOnEntityResponse { returnval = (request.privId ?? new string[0]).Select(held.Contains).ToArray() };
        }

        /// <summary>The privileges the session's user holds on the entity, from its permissions on the nearest level that has any.</summary>
        private HashSet<string> HeldPrivileges(Entity e)
        {
            bool Mine(Permission p) => string.Equals(p.principal, session?.userName, StringComparison.OrdinalIgnoreCase);
            var held = new HashSet<string>();
            for (var level = e; level != null; level = level.Parent)
            {
                var own = level.Permissions.Where(p => Mine(p) && (level == e || p.propagate)).ToList();
                if (own.Count > 0)
                {
                    held.UnionWith(roles.Where(r => own.Any(p => p.roleId == r.roleId)).SelectMany(r => r.privilege ?? new string[0]));
                    break;
                }
            }

            return held;
        }

        /// <summary>
        /// Once any permission is laid out, a call needs each of its privileges held by the session's user
        /// on the entity, else it fails with NoPermission; before that, every call is allowed.
        /// </summary>
        private void CheckPrivileges(Entity e, IEnumerable<string> privileges)
        {
            if (objects.Values.All(o => o.Permissions.Count == 0))
            {
                return;
            }

            var held = HeldPrivileges(e);
            var missing = privileges.FirstOrDefault(p => !held.Contains(p));
            if (missing != null)
            {
                throw Fault(new NoPermission(), $"Permission to perform this operation was denied. Required privilege '{missing}' on managed object '{e.Name}'.");
            }
        }

        // ------------------------------------------------------------------ virtual disks

        /// <summary>Sets the uuid of a disk file of the datacenter, given in the server's form "60 00 C2 9a ... 8 bytes-8 bytes".</summary>
        public void SetVirtualDiskUuid(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, string uuid)
        {
            Get(_this);
            var dc = datacenter == null ? null : Get<Datacenter>(datacenter);
            if (name == null || !Files.ContainsKey(name) || (dc != null && dc.Datastores().All(d => d.Name != DatastoreName(name))))
            {
                throw Fault(new FileNotFound { file = name }, $"File {name} was not found");
            }

            var hex = Regex.IsMatch(uuid ?? string.Empty, @"^([0-9a-fA-F]{2} ){7}[0-9a-fA-F]{2}-([0-9a-fA-F]{2} ){7}[0-9a-fA-F]{2}$") ? uuid.Replace(" ", string.Empty).Replace("-", string.Empty).ToLowerInvariant() : null;
            if (hex == null)
            {
                throw Fault(new InvalidArgument { invalidProperty = "uuid" }, $"A specified parameter was not correct: uuid '{uuid}'");
            }

            var formatted = $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20)}";
            Files[name] = formatted;
            foreach (var vm in objects.Values.OfType<Vm>())
            {
                foreach (var d in vm.Disks().Where(d => vm.Chain(d).Contains(name)))
                {
                    switch (d.backing)
                    {
                        case VirtualDiskFlatVer2BackingInfo flat: flat.uuid = formatted; break;
                        case VirtualDiskRawDiskMappingVer1BackingInfo rdm: rdm.uuid = formatted; break;
                    }
                }
            }
        }

        /// <summary>
        /// The changed areas of a disk (of the VM, or as of the snapshot) from startOffset to its end: all
        /// recorded areas for changeId "*", else those recorded after the last area labelled changeId.
        /// With a snapshot, only the areas recorded up to that snapshot count.
        /// </summary>
        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            var vm = Get<Vm>(_this);
            var snap = snapshot == null ? null : Get<Snap>(snapshot);
            var config = snap?.Config ?? vm.Config;
            if (!config.changeTrackingEnabled)
            {
                throw Fault(new NotSupported(), "Changed block tracking is not enabled on the virtual machine.");
            }

            var disk = config.hardware.device.OfType<VirtualDisk>().FirstOrDefault(d => d.key == deviceKey) ?? throw Fault(new InvalidArgument { invalidProperty = "deviceKey" }, $"The virtual machine has no disk {deviceKey}.");
            long capacity = disk.capacityInBytes ?? disk.capacityInKB * 1024;
            if (startOffset < 0 || startOffset >= capacity)
            {
                throw Fault(new InvalidArgument { invalidProperty = "startOffset" }, $"A specified parameter was not correct: startOffset {startOffset}");
            }

            var areas = vm.Changes.Take(snap?.ChangeCount ?? vm.Changes.Count).Where(c => c.Disk == deviceKey).ToList();
            if (changeId != "*")
            {
                var last = areas.FindLastIndex(c => c.ChangeId == changeId);
                if (last < 0)
                {
                    throw Fault(new InvalidArgument { invalidProperty = "changeId" }, $"A specified parameter was not correct: changeId '{changeId}'");
                }

                areas = areas.Skip(last + 1).ToList();
            }

            var merged = new List<DiskChangeExtent>();
            foreach (var a in areas.Select(a => new { Start = Math.Max(a.Start, startOffset), End = Math.Min(a.Start + a.Length, capacity) }).Where(a => a.End > a.Start).OrderBy(a => a.Start))
            {
                var prev = merged.LastOrDefault();
                if (prev != null && a.Start <= prev.start + prev.length)
                {
                    prev.length = Math.Max(prev.length, a.End - prev.start);
                }
                else
                {
                    merged.Add(new DiskChangeExtent { start = a.Start, length = a.End - a.Start });
                }
            }

            return new DiskChangeInfo { startOffset = startOffset, length = capacity - startOffset, changedArea = merged.ToArray() };
        }
    }
}
