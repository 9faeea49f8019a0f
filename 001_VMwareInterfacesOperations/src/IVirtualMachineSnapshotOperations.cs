using VMware.Interfaces.Models;

namespace VMware.Interfaces.Operations
{
    /// <summary>
    /// Contains Operations on virtual machine snapshots.
    /// </summary>
    public interface IVirtualMachineSnapshotOperations
    {
        /// <summary>
        /// Gets the Vm snapshot associated with the specified managed object references.
        /// </summary>
        IVirtualMachineSnapshot GetVmSnapshotFromMoRef(IManagedObjectReference snapshotMoRef);
    }
}
