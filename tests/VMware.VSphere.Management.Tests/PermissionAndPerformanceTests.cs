/*
 * Drives AuthorizationManagerOperations and VirtualMachinePerformanceOperations against a Lab
 * seeded with folders, VMs, roles, permissions, perf counters, intervals and samples, then checks
 * what comes back through the library's contract types. The permission tests place each entity in
 * a different case: granted through a parent folder, granted a role missing a privilege, granted
 * only to another user, or granted nothing. The performance test seeds samples at known offsets
 * from T0 so that counter levels, intervals, time windows and MaxSample each filter out a
 * predictable subset. The retry test routes the service through FailOnce, a RealProxy that fails
 * one method once, and counts how often QueryPerf is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using Vim25Api;
using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Operations;
using Xunit;
using Contract = VMware.Interfaces.Contracts.Generated;

namespace VMware.VSphere.Management.Tests
{
    public class PermissionAndPerformanceTests
    {
        /// <summary>
        /// Privilege ids as the roles are given them; some roles also hold System.View alongside
        /// these.
        /// </summary>
        private const string PowerOn = "VirtualMachine.Interact.PowerOn";
        private const string PowerOff = "VirtualMachine.Interact.PowerOff";
        private const string Snapshot = "VirtualMachine.State.CreateSnapshot";

        /// <summary>
        /// A fixed UTC instant; every sample time is a whole number of seconds after it, so the
        /// expected timestamps can be written exactly.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ValidatePermissionsOnEntities_PassesTheEntitiesWhereTheUserHoldsARoleWithEveryPrivilege()
        {
            var lab = new Lab();
            // "inherits" gets its rights only through the prod folder it is placed in.
            var prod = lab.VCenter.AddFolder(lab.Datacenter.VmFolder, "prod");
            lab.VCenter.AddVm(lab.Host, "inherits", folder: prod);
            var partial = lab.VCenter.AddVm(lab.Host, "partial");
            var others = lab.VCenter.AddVm(lab.Host, "others");
            lab.VCenter.AddVm(lab.Host, "none");
            lab.VCenter.AddRole(10, "Operator", PowerOn, PowerOff, "System.View");
            lab.VCenter.AddRole(11, "PowerOnOnly", PowerOn, "System.View");
            // The permission names "ADMIN" while the session logged in as "admin", and "inherits"
            // is still expected to pass, so the user match must ignore case.
            lab.VCenter.AddPermission(prod, "ADMIN", 10);
            // "partial" holds role 11, which lacks PowerOff; "others" has the full role but only
            // for bob; "none" has no permission. All three must fail.
            lab.VCenter.AddPermission(partial.Ref, "admin", 11);
            lab.VCenter.AddPermission(others.Ref, "bob", 10);
            var authorization = new AuthorizationManagerOperations(lab.VCenter, lab.Content);
            var entities = new[] { "inherits", "partial", "others", "none" }.Select(lab.View).ToList<IManagedEntity>();
            var required = new HashSet<string> { PowerOn, PowerOff };

            // invalid lists the failing entities in the order they were passed in.
            Assert.False(authorization.ValidatePermissionsOnEntities(entities, required, out var invalid));
            Assert.Equal(new[] { "partial", "others", "none" }, invalid.Select(entity => entity.Name));
            // The first entity alone is "inherits", the one that passes, so the result is true and
            // invalid is empty.
            Assert.True(authorization.ValidatePermissionsOnEntities(entities.Take(1).ToList(), required, out invalid));
            Assert.Empty(invalid);
        }

        [Fact]
        public void ValidatePermissionsOnEntities_WithoutARoleHoldingEveryPrivilege_ReportsEveryEntity()
        {
            var lab = new Lab();
            lab.VCenter.AddVm(lab.Host, "vm1");
            // Role 11 holds PowerOn but not CreateSnapshot and is granted on the datacenter. Both
            // the VM below it and the datacenter itself therefore fail the two-privilege check.
            lab.VCenter.AddRole(11, "PowerOnOnly", PowerOn);
            lab.VCenter.AddPermission(lab.Datacenter.Ref, "admin", 11);
            var entities = new List<IManagedEntity> { lab.View("vm1"), lab.Datacenters.GetDataCenterView("DC1") };

            Assert.False(new AuthorizationManagerOperations(lab.VCenter, lab.Content).ValidatePermissionsOnEntities(entities, new HashSet<string> { PowerOn, Snapshot }, out var invalid));
            Assert.Equal(new[] { "vm1", "DC1" }, invalid.Select(entity => entity.Name));
        }

        [Fact]
        public void ValidateUserPrivilegeOnEntity_ReturnsThePrivilegesTheSessionLacks()
        {
            var lab = new Lab();
            lab.VCenter.AddVm(lab.Host, "vm1");
            lab.VCenter.AddRole(11, "PowerOnOnly", PowerOn, "System.View");
            lab.VCenter.AddPermission(lab.Datacenter.Ref, "admin", 11);
            var authorization = new AuthorizationManagerOperations(lab.VCenter, lab.Content);

            // missing is the required set minus what the role holds: {PowerOn, PowerOff, Snapshot}
            // minus {PowerOn, System.View} leaves PowerOff and Snapshot. The result is sorted
            // because a set's order is not fixed.
            Assert.False(authorization.ValidateUserPrivilegeOnEntity(lab.View("vm1"), new HashSet<string> { PowerOn, PowerOff, Snapshot }, out var missing));
            Assert.Equal(new[] { PowerOff, Snapshot }, missing.OrderBy(p => p, StringComparer.Ordinal));
            Assert.True(authorization.ValidateUserPrivilegeOnEntity(lab.View("vm1"), new HashSet<string> { PowerOn }, out missing));
            Assert.Empty(missing);
        }

        /// <summary>
        /// Each row breaks one precondition. 4.1.0 is below the 5.0.0 floor, and 7.0.3 is reported
        /// with apiType HostAgent instead of VirtualCenter. Both must throw NotSupported.
        /// </summary>
        [Theory]
        [InlineData("4.1.0", "VirtualCenter")]
        [InlineData("7.0.3", "HostAgent")]
        public void ValidateUserPrivilegeOnEntity_OnlyOnAVCenterFrom500(string version, string apiType)
        {
            var lab = new Lab(version);
            lab.VCenter.AddVm(lab.Host, "vm1");
            // apiType is overwritten on the shared ServiceContent after the Lab is built. The
            // first row keeps VirtualCenter, so it fails on version alone.
            lab.Content.about.apiType = apiType;

            var error = Assert.Throws<VMwareClientException>(() => new AuthorizationManagerOperations(lab.VCenter, lab.Content).ValidateUserPrivilegeOnEntity(lab.View("vm1"), new HashSet<string> { PowerOn }, out _));
            Assert.Equal(nameof(VMwareClientException.NotSupported), error.ErrorCode);
        }

        [Fact]
        public void PerformanceOperations_AnswerFromTheCountersIntervalsAndSamplesOfTheInventory()
        {
            var lab = new Lab();
            lab.VCenter.AddVm(lab.Host, "vm1");
            var other = lab.VCenter.AddVm(lab.Host, "vm2");
            // Counters sit at levels 1, 2 and 4. Counter 90 rolls up as maximum, and the others
            // are expected to report average.
            lab.VCenter.AddPerfCounter(6, "cpu", "usagemhz", "megaHertz", level: 1);
            lab.VCenter.AddPerfCounter(24, "mem", "usage", "percent", level: 2);
            lab.VCenter.AddPerfCounter(90, "disk", "maxQueueDepth", "number", level: 4, rollup: PerfSummaryType.maximum);
            lab.VCenter.AddPerfInterval(1, "Past day", 300, 86400);
            // Interval 2 is level 2 and disabled. GetStatisticalInfo must still return it, with
            // Enabled false.
            lab.VCenter.AddPerfInterval(2, "Past week", 1800, 604800, level: 2, enabled: false);
            var vm = lab.View("vm1");
            // The cast reaches the Vim25 reference that the in-memory server indexes samples by.
            var vmRef = ((Models.VSphereManagedObjectReference)vm.MoRef).InternalMoRef;
            // Four rounds, 20 seconds apart, at T0+0, +20, +40 and +60. vm1's counter 6 gets
            // 100..103 for the aggregate and 50..53 for instance "0", and vm2's counter 24 gets a
            // constant 7.
            for (int i = 0; i < 4; i++)
            {
                lab.VCenter.AddPerfSample(vmRef, 6, T0.AddSeconds(20 * i), 100 + i);
                lab.VCenter.AddPerfSample(vmRef, 6, T0.AddSeconds(20 * i), 50 + i, instance: "0");
                lab.VCenter.AddPerfSample(other.Ref, 24, T0.AddSeconds(20 * i), 7);
            }

            // vm1's only counter-24 sample is at T0+120, outside the later query windows.
            lab.VCenter.AddPerfSample(vmRef, 24, T0.AddSeconds(120), 42);
            // Counter 90 is stored at interval 300, so queries using interval 20 must not find it.
            lab.VCenter.AddPerfSample(vmRef, 90, T0.AddSeconds(60), 3, interval: 300);
            var performance = new VirtualMachinePerformanceOperations(lab.VCenter, lab.Content);

            // Given level list {2}, the expected result keeps counter 6 (level 1) and counter 24
            // (level 2) and drops counter 90 (level 4).
            Assert.Equal(new[] { (6, "usagemhz", "cpu", "megaHertz", 1), (24, "usage", "mem", "percent", 2) },
                performance.GetCounterDictionary(new List<int> { 2 }).Select(c => (c.Key, c.NameInfo.Key, c.GroupInfo.Key, c.UnitInfo.Key, c.Level)));
            Assert.Equal(new[] { (6, Contract.PerfSummaryType.average), (24, Contract.PerfSummaryType.average), (90, Contract.PerfSummaryType.maximum) },
                performance.GetAllSupportedPerfCounters().Select(c => (c.Key, c.RollupType)));
            Assert.Equal(new[] { (1, "Past day", 300, 86400, 1, true), (2, "Past week", 1800, 604800, 2, false) },
                performance.GetStatisticalInfo().Select(i => (i.Key, i.Name, i.SamplingPeriod, i.Length, i.Level, i.Enabled)));

            var summary = performance.GetPerfProviderSummary(vm);
            // The provider summary must name the VM, report both current and summary support, and
            // give a 20-second refresh rate.
            Assert.Equal((vm.MoRef.Value, true, true, (int?)20), (summary.Entity.Value, summary.CurrentSupported, summary.SummarySupported, summary.RefreshRate));

            // In the window T0+20..T0+60 at interval 20, only vm1's counter 6 has samples, in
            // instances "" and "0". Counter 24 at +120 is outside the window, and counter 90 is at
            // interval 300. The sort makes the order deterministic.
            Assert.Equal(new[] { (6, ""), (6, "0") }, performance.GetAvailablePerfMetric(vm, T0.AddSeconds(20), T0.AddSeconds(60), 20)
                .Select(m => (m.CounterId, m.Instance)).OrderBy(m => m.Instance));

            // The window T0..T0+60 holds all four instance-"0" samples. MaxSample 2 must keep the
            // latest two: timestamps +40 and +60 with values 52 and 53.
            var query = new Contract.PerfQuerySpec
            {
                Entity = vm.MoRef,
                MetricId = new[] { new Contract.PerfMetricId { CounterId = 6, Instance = "0" } },
                StartTime = T0,
                EndTime = T0.AddSeconds(60),
                MaxSample = 2,
                IntervalId = 20,
            };
            var metric = Assert.Single(performance.GetPerformanceData(new List<Contract.PerfQuerySpec> { query }));
            Assert.Equal(vm.MoRef.Value, metric.Entity.Value);
            Assert.Equal(new[] { T0.AddSeconds(40), T0.AddSeconds(60) }, metric.SampleInfo.Select(s => s.Timestamp));
            // Exactly one series comes back because the query asks for exactly one metric id.
            var series = (Contract.PerfMetricIntSeries)Assert.Single(metric.Value);
            Assert.Equal((6, "0"), (series.Id.CounterId, series.Id.Instance));
            Assert.Equal(new long[] { 52, 53 }, series.Value);

            // A time range without samples gives empty lists.
            query.StartTime = T0.AddHours(1);
            query.EndTime = T0.AddHours(2);
            Assert.Empty(performance.GetPerformanceData(new List<Contract.PerfQuerySpec> { query }));
            Assert.Empty(performance.GetAvailablePerfMetric(vm, T0.AddHours(1), T0.AddHours(2), 20));
        }

        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 1)]
        public void GetPerformanceData_RetriesATimeoutOnly(bool timeout, int expectedCalls)
        {
            var lab = new Lab();
            lab.VCenter.AddVm(lab.Host, "vm1");
            var vm = lab.View("vm1");
            lab.VCenter.AddPerfSample(((Models.VSphereManagedObjectReference)vm.MoRef).InternalMoRef, 6, T0, 100);
            // In the timeout row, the first QueryPerf throws TimeoutException, is retried, and
            // returns data after 2 calls. A CommunicationException is not retried, so it reaches
            // the caller after 1 call.
            var failing = new FailOnce(lab.VCenter, nameof(VimPortType.QueryPerf), timeout ? new TimeoutException() : (Exception)new CommunicationException());
            var performance = new VirtualMachinePerformanceOperations(failing.Service, lab.Content);
            // The query sets no time range or interval, and the single sample at T0 with value 100
            // is expected back.
            var query = new List<Contract.PerfQuerySpec> { new Contract.PerfQuerySpec { Entity = vm.MoRef, MetricId = new[] { new Contract.PerfMetricId { CounterId = 6, Instance = string.Empty } } } };

            if (timeout)
            {
                Assert.Equal(100, ((Contract.PerfMetricIntSeries)performance.GetPerformanceData(query).Single().Value.Single()).Value.Single());
            }
            else
            {
                Assert.Throws<CommunicationException>(() => performance.GetPerformanceData(query));
            }

            Assert.Equal(expectedCalls, failing.Calls);
        }

        /// <summary>
        /// The service as a caller's proxy would behave when one call fails once on the wire.
        /// </summary>
        private sealed class FailOnce : RealProxy
        {
            /// <summary>
            /// target is the in-memory server every call is forwarded to; method is the one name
            /// whose calls are counted and may fail.
            /// </summary>
            private readonly VimPortType target;
            private readonly string method;
            /// <summary>
            /// failure is not readonly because it is cleared after its first use, so only the first
            /// matching call fails.
            /// </summary>
            private Exception failure;

            public FailOnce(VimPortType target, string method, Exception failure) : base(typeof(VimPortType))
            {
                this.target = target;
                this.method = method;
                this.failure = failure;
            }

            /// <summary>
            /// A transparent proxy typed as VimPortType. Every interface call made on it arrives in
            /// Invoke as a message.
            /// </summary>
            public VimPortType Service => (VimPortType)GetTransparentProxy();

            public int Calls { get; private set; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName == method)
                {
                    // Calls counts every call to the named method, the failed one included, which
                    // is what the expected call counts are compared against.
                    Calls++;
                    if (failure != null)
                    {
                        var thrown = failure;
                        // Clearing the failure before returning lets the retried call reach the
                        // target and succeed.
                        failure = null;
                        return new ReturnMessage(thrown, call);
                    }
                }

                try
                {
                    // MethodBase.Invoke wraps any exception from the target in
                    // TargetInvocationException. The catch returns the inner exception, so callers
                    // see the original type, which the CommunicationException assertion depends
                    // on.
                    return new ReturnMessage(call.MethodBase.Invoke(target, call.InArgs), null, 0, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, call);
                }
            }
        }
    }
}
