/*
 * Declares queries for performance data: counter descriptions by level or all supported, interval
 * settings, a per-machine provider summary, metrics available in a time window, and sampled values
 * for a list of query specs.
 */
using System;
using System.Collections.Generic;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;

namespace VMware.Interfaces.Operations
{
    /// <summary>
    /// Contains Operations to get Virtual Machine Performance Data.
    /// </summary>
    public interface IVirtualMachinePerformanceOperations
    {
        List<PerfCounterInfo> GetCounterDictionary(List<int> levels);
        List<PerfEntityMetric> GetPerformanceData(List<PerfQuerySpec> perfQuerySpec);
        List<PerfInterval> GetStatisticalInfo();
        List<PerfCounterInfo> GetAllSupportedPerfCounters();
        PerfProviderSummary GetPerfProviderSummary(IVirtualMachine vmView);
        /// <summary>
        /// Takes a begin time, an end time and an int interval id along with the machine view.
        /// </summary>
        List<PerfMetricId> GetAvailablePerfMetric(IVirtualMachine vmView, DateTime beginTime, DateTime endTime, int intervalId);
    }
}
