/*
 * A virtual machine view with cached configuration, guest, layout, snapshot and summary data, and
 * calls that reconfigure it, manage snapshots, query changed disk areas, answer questions, and
 * power it on or off, unregister or destroy it. VirtualMachineOperations polls the returned task
 * references until they end.
 */
using VMware.Interfaces.Contracts.Generated;

namespace VMware.Interfaces.Models
{
    /// <summary>
    /// A cached view of a virtual machine, with the calls that act on it. The *_Task calls return
    /// the reference of the task they start.
    /// </summary>
    public interface IVirtualMachine : IManagedEntity
    {
        VirtualMachineCapability Capability { get; }

        VirtualMachineConfigInfo Config { get; }

        IManagedObjectReference[] Datastore { get; }

        IManagedObjectReference ParentVApp { get; }

        GuestInfo Guest { get; }

        /// <summary>
        /// BaseDiskFileName treats the first file listed for a disk key as the base disk when
        /// snapshots exist.
        /// </summary>
        VirtualMachineFileLayout Layout { get; }

        VirtualMachineFileLayoutEx LayoutEx { get; }

        IManagedObjectReference ResourcePool { get; }

        /// <summary>
        /// May be null; GetSnapshotInfo then returns an empty list.
        /// </summary>
        VirtualMachineSnapshotInfo Snapshot { get; }

        VirtualMachineSummary Summary { get; }

        void MountToolsInstaller();

        IManagedObjectReference ReconfigVM_Task(VirtualMachineConfigSpec spec);

        DiskChangeInfo QueryChangedDiskAreas(IManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId);

        IManagedObjectReference CreateSnapshot_Task(string name, string description, bool memory, bool quiesce);

        IManagedObjectReference RevertSnapshot_Task(IManagedObjectReference snapshotMoRef, bool suppressPowerOn = false);

        IManagedObjectReference RemoveSnapshot_Task(IManagedObjectReference snapshotMoRef, bool removeChildren, bool consolidate);

        IManagedObjectReference RemoveAllSnapshots_Task(bool consolidate);

        IManagedObjectReference ConsolidateVMDisks_Task();

        /// <summary>
        /// The operations class passes the pending question's id and the key of its default choice.
        /// </summary>
        void AnswerQuestion(string questionId, string answerChoice);

        IManagedObjectReference PowerOnVM_Task(IManagedObjectReference hostMoref);

        /// <summary>
        /// Returns no task; the operations class polls summary.runtime for poweredOff, then falls
        /// back to PowerOffVM_Task.
        /// </summary>
        void ShutdownGuest();

        IManagedObjectReference PowerOffVM_Task();

        void UnregisterVM();

        void Destroy();
    }
}
