// The contract mirrors of the Vim25Api types: the enumerations.

namespace VMware.Interfaces.Contracts.Generated
{
    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended
    }

    public enum VirtualMachineConnectionState
    {
        connected,
        disconnected,
        orphaned,
        inaccessible,
        invalid
    }

    public enum VirtualMachineToolsStatus
    {
        toolsNotInstalled,
        toolsNotRunning,
        toolsOld,
        toolsOk
    }

    public enum VirtualSCSISharing
    {
        noSharing,
        virtualSharing,
        physicalSharing
    }

    public enum VirtualDeviceConfigSpecOperation
    {
        add,
        remove,
        edit
    }

    public enum VirtualDeviceConfigSpecFileOperation
    {
        create,
        destroy,
        replace
    }

    /// <summary>
    /// The backing classes hold DiskMode as a string, not this enum, so compare with the member's
    /// name; Enum.Parse is case-sensitive by default and the names keep their underscores.
    /// </summary>
    public enum VirtualDiskMode
    {
        persistent,
        nonpersistent,
        undoable,
        independent_persistent,
        independent_nonpersistent,
        append
    }

    /// <summary>
    /// Only Success and Error are outcomes; a TaskInfo in Error holds its fault in its Error
    /// member.
    /// </summary>
    public enum TaskInfoState
    {
        Queued,
        Running,
        Success,
        Error
    }

    public enum PerfSummaryType
    {
        average,
        maximum,
        minimum,
        latest,
        summation,
        none
    }
}
