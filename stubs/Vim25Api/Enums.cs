// Stands in for the vSphere web-service proxy (Vim25Api): the enumerations.

namespace Vim25Api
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

    public enum HostSystemPowerState
    {
        poweredOn,
        poweredOff,
        standBy,
        unknown
    }

    public enum TaskInfoState
    {
        queued,
        running,
        success,
        error
    }

    public enum TaskFilterSpecRecursionOption
    {
        self,
        children,
        all
    }

    public enum ManagedObjectReferenceTypes
    {
        VirtualMachine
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
