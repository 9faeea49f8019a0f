/*
 * Serves virtual machine performance queries against the vCenter performance manager held in
 * serviceContent. Each public method sends a vim request through service and maps the vim result
 * to the interface contract types with VMwareAutoMapperProfile. Query specs go the other way,
 * through VMwareReverseMapperProfile. The counter-by-level and performance-data queries run inside
 * a Polly retry policy that the constructor builds once. The other queries call service directly,
 * so their failures reach the caller on the first attempt.
 */
using AutoMapper;
using Polly;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using isv = Vim25Api;

using System;

using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;
using VMware.Interfaces.Operations;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.Logger;
using VMware.VSphere.Management.Models;

namespace VMware.VSphere.Management.Operations
{
    public class VirtualMachinePerformanceOperations : IVirtualMachinePerformanceOperations
    {
        /// <summary>
        /// Number of retries after the first attempt, so a wrapped call is tried up to four times
        /// in all.
        /// </summary>
        private const int RetryCount = 3;
        private VimPortType service;
        private ServiceContent serviceContent;
        private ClientOptions retryPolicy;

        public VirtualMachinePerformanceOperations(VimPortType service, ServiceContent serviceContent)
        {
            // Only exceptions that Helper.IsRetriableException accepts are retried. The wait is 2
            // to the power of the attempt number: 2, 4 and 8 seconds, 14 seconds in all, before
            // the last exception propagates. Each retry is traced before its wait.
            Policy vCenterRetryPolicy = Policy.Handle<Exception>(exception => Helper.IsRetriableException(exception)).WaitAndRetry(retryCount: RetryCount, sleepDurationProvider: retryAttemptCount => TimeSpan.FromSeconds(Math.Pow(2, retryAttemptCount)), onRetry: (exception, timeSpan) =>
            {
                VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), exception, "Querying Performance data from vCenter failed with retyrable exception. Retrying.");
            });
            this.service = service;
            this.serviceContent = serviceContent;
            // The private query helpers read the policy back from this wrapper as
            // VCenterRetryPolicy.
            this.retryPolicy = new ClientOptions(vCenterRetryPolicy);
        }

        public List<VMware.Interfaces.Contracts.Generated.PerfCounterInfo> GetCounterDictionary(List<int> levels)
        {
            // GetPerfCounterInfo gathers the counters level by level, so the result follows the
            // order of levels before mapping.
            return GetPerfCounterInfo(levels).ConvertAll(counter => VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.PerfCounterInfo>(counter));
        }

        public List<VMware.Interfaces.Contracts.Generated.PerfEntityMetric> GetPerformanceData(List<VMware.Interfaces.Contracts.Generated.PerfQuerySpec> perfQuerySpec)
        {
            // Each returned entry is cast to isv.PerfEntityMetric before mapping, so the entries
            // must be of that subtype of PerfEntityMetricBase for the cast to hold.
            return GetPerfInfo(perfQuerySpec).ConvertAll(info => VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.PerfEntityMetric>((isv.PerfEntityMetric)info));
        }

        public List<VMware.Interfaces.Contracts.Generated.PerfInterval> GetStatisticalInfo()
        {
            // Reads the performance manager's property set without the retry policy. First throws
            // InvalidOperationException if no historicalInterval property is present.
            var perfManagerView = VSphereUtilities.GetEntityView(serviceContent.perfManager, service, serviceContent);
            isv.PerfInterval[] intervals = (isv.PerfInterval[])perfManagerView.propSet.First(prop => prop.name.Equals("historicalInterval")).val;

            return intervals.ToList().ConvertAll(stat => VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.PerfInterval>(stat));
        }

        public List<VMware.Interfaces.Contracts.Generated.PerfCounterInfo> GetAllSupportedPerfCounters()
        {
            var perfManagerView = VSphereUtilities.GetEntityView(serviceContent.perfManager, service, serviceContent);

            // Takes every counter listed in the perfCounter property regardless of level, unlike
            // GetCounterDictionary, which filters by the requested levels.
            isv.PerfCounterInfo[] counterArray = (isv.PerfCounterInfo[])perfManagerView.propSet.First(prop => prop.name.Equals("perfCounter")).val;

            return counterArray.ToList().ConvertAll(stat => VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.PerfCounterInfo>(stat));
        }

        public VMware.Interfaces.Contracts.Generated.PerfProviderSummary GetPerfProviderSummary(VMware.Interfaces.Models.IVirtualMachine vmView)
        {
            // vmView.MoRef must be a VSphereManagedObjectReference, whose InternalMoRef is the vim
            // reference the query needs. Any other implementation throws InvalidCastException.
            var providerSummary = service.QueryPerfProviderSummary(serviceContent.perfManager, ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef);
            return VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.PerfProviderSummary>(providerSummary);
        }

        public List<VMware.Interfaces.Contracts.Generated.PerfMetricId> GetAvailablePerfMetric(VMware.Interfaces.Models.IVirtualMachine vmView, System.DateTime beginTime, System.DateTime endTime, int intervalId)
        {
            var availableMetrics = new QueryAvailablePerfMetricRequest
            {
                _this = serviceContent.perfManager,
                entity = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef,
                beginTime = beginTime,
                endTime = endTime,
                intervalId = intervalId
            };

            // Only beginTime, endTime and intervalId narrow the query; the call runs without the
            // retry policy. A response with no metrics gives an empty list.
            return (service.QueryAvailablePerfMetric(availableMetrics).returnval ?? new isv.PerfMetricId[0]).ToList().ConvertAll(metricId => VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.PerfMetricId>(metricId));
        }

        private List<isv.PerfEntityMetricBase> GetPerfInfo(List<VMware.Interfaces.Contracts.Generated.PerfQuerySpec> perfQuerySpec)
        {
            // The specs are converted back to vim types and sent together in one QueryPerf
            // request, so a single call covers every entity and metric asked for.
            List<isv.PerfQuerySpec> querySpec = perfQuerySpec.ConvertAll(spec => VMwareReverseMapperProfile.Mapper.Map<isv.PerfQuerySpec>(spec));
            isv.ManagedObjectReference perfManagerRef = serviceContent.perfManager;

            isv.QueryPerfRequest perfRequest = new isv.QueryPerfRequest(perfManagerRef, querySpec.ToArray());
            isv.QueryPerfResponse perfResult = null;

            // Execute reruns the lambda after retriable exceptions, and perfResult keeps the
            // response of the attempt that succeeded.
            retryPolicy.VCenterRetryPolicy.Execute(() =>
            {
                perfResult = service.QueryPerf(perfRequest);
            });

            // perfResult stays null only if QueryPerf returned null, because a call that keeps
            // failing throws out of Execute. That, like a response with no result entries, gives
            // an empty list.
            if (perfResult == null)
            {
                return new List<isv.PerfEntityMetricBase>();
            }

            return perfResult.returnval?.ToList() ?? new List<isv.PerfEntityMetricBase>();
        }

        private List<isv.PerfCounterInfo> GetPerfCounterInfo(List<int> levels)
        {
            var perfCounters = new List<isv.PerfCounterInfo>();

            // An empty levels list sends no request and returns an empty list.
            foreach (int level in levels)
            {
                var counterRequest = new QueryPerfCounterByLevelRequest(serviceContent.perfManager, level);
                QueryPerfCounterByLevelResponse counterResult = null;

                retryPolicy.VCenterRetryPolicy.Execute(() =>
                {
                    counterResult = service.QueryPerfCounterByLevel(counterRequest);
                });

                // A null response for a level is skipped. Counters are appended without removing
                // duplicates, so a counter returned for more than one level appears more than
                // once.
                if (counterResult != null)
                {
                    perfCounters.AddRange(counterResult.returnval.ToList());
                }
            }

            return perfCounters;
        }
    }
}
