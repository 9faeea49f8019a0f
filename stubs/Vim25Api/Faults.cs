// Stands in for the vSphere web-service proxy (Vim25Api): the method fault classes.

namespace Vim25Api
{
    public partial class MethodFault
    {
    }

    public partial class RuntimeFault : MethodFault
    {
    }

    public partial class VimFault : MethodFault
    {
    }

    public partial class HostCommunication : RuntimeFault
    {
    }

    public partial class HostNotConnected : HostCommunication
    {
    }

    public partial class SystemError : RuntimeFault
    {
    }

    public partial class DatabaseError : RuntimeFault
    {
    }

    public partial class SecurityError : RuntimeFault
    {
    }

    public partial class NoPermission : SecurityError
    {
    }

    public partial class NotSupported : RuntimeFault
    {
    }

    public partial class InvalidArgument : RuntimeFault
    {
        /// <summary>
        /// Only invalidProperty is declared on this fault; vSphere faults also carry faultCause and
        /// faultMessage from MethodFault, which this stub's MethodFault does not declare.
        /// </summary>
        public string invalidProperty;
    }

    public partial class TaskInProgress : VimFault
    {
    }

    public partial class FileFault : VimFault
    {
        public string file;
    }

    public partial class FileAlreadyExists : FileFault
    {
    }

    public partial class FileNotFound : FileFault
    {
    }

    public partial class VmConfigFault : VimFault
    {
    }

    public partial class GenericVmConfigFault : VmConfigFault
    {
    }

    public partial class InvalidVmConfig : VmConfigFault
    {
    }

    public partial class InvalidDeviceSpec : InvalidVmConfig
    {
    }

    public partial class DeviceHotPlugNotSupported : InvalidDeviceSpec
    {
    }

    public partial class InvalidDeviceBacking : InvalidDeviceSpec
    {
    }

    public partial class InvalidState : VimFault
    {
    }

    public partial class InvalidPowerState : InvalidState
    {
    }

    public partial class AlreadyUpgraded : VimFault
    {
    }

    public partial class AlreadyExists : VimFault
    {
    }

    public partial class OutOfBounds : VimFault
    {
    }

    public partial class InvalidDatastore : VimFault
    {
    }

    public partial class MigrationFault : VimFault
    {
    }

    public partial class DatacenterMismatch : MigrationFault
    {
    }

    public partial class GuestOperationsFault : VimFault
    {
    }

    public partial class GuestProcessNotFound : GuestOperationsFault
    {
        public long pid;
    }

    public partial class ManagedObjectNotFound : RuntimeFault
    {
        public ManagedObjectReference obj;
    }

    public partial class InvalidProperty : MethodFault
    {
        public string name;
    }

    public partial class InvalidLogin : VimFault
    {
    }

    public partial class InvalidGuestLogin : GuestOperationsFault
    {
    }

    public partial class GuestOperationsUnavailable : GuestOperationsFault
    {
    }

    public partial class ToolsUnavailable : VimFault
    {
    }

    public partial class SnapshotFault : VimFault
    {
    }
}
