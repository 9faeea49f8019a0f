using System.Collections.Generic;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;

namespace VMware.Interfaces.Operations
{
    /// <summary>
    /// Contains Operations on datacenters and on the tasks run in them.
    /// </summary>
    public interface IDatacenterOperations
    {
        IDatacenter GetDatacenterFromVmView(IVirtualMachine vmView);
        IDatacenter GetDataCenterView(string datacenterName);
        IList<IDatacenter> GetDataCenterViewsByProps();
        void SetTaskDescription(IManagedObjectReference taskMoRef, string description);
        /// <summary>
        /// Returns the description set by SetTaskDescription, or an empty string.
        /// </summary>
        string GetTaskInfoDescription(TaskInfo taskInfo);
        /// <summary>
        /// Returns the state of the task; a task whose info cannot be read counts as succeeded.
        /// </summary>
        TaskInfoState GetTaskState(IManagedObjectReference taskMoRef);
        /// <summary>
        /// Only tasks in the listed states are returned; enumerateRecursively includes the tasks of
        /// the entities below the datacenter.
        /// </summary>
        List<TaskInfo> EnumerateTasks(IManagedObjectReference datacenterMoRef, List<TaskInfoState> taskStates, bool enumerateRecursively = false);
    }
}
