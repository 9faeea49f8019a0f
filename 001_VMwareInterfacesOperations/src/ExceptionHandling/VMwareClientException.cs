/*
 * Builds the one exception type the operations throw, through static factories that each format a
 * fixed English message from their arguments and pass it to one private helper. The helper takes
 * its error code from the compiler-supplied caller name, so a factory's identifier and its code
 * are the same text and change together on a rename. The public constructor takes any code and
 * message as given, and it is the only way to get a code that matches no factory. Neither the
 * constructor nor the factories set an inner exception, so an instance carries only the code and
 * the base message.
 */
using System;
using System.Runtime.CompilerServices;

namespace VMware.Interfaces.ExceptionHandling
{
    /// <summary>
    /// The error the operations report to their callers. Each factory names what failed, with the
    /// values passed, and ErrorCode holds the factory's name so callers can tell the errors apart.
    /// </summary>
    public class VMwareClientException : Exception
    {
        /// <summary>
        /// Stores the code as given, with no check, so a null or empty code is kept; Create passes
        /// the calling factory's name, while direct callers choose their own.
        /// </summary>
        public VMwareClientException(string errorCode, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Get-only and set only in the constructor, so the code cannot change once the exception
        /// exists; comparing it with nameof(VMwareClientException.VmMustBePoweredOff) and the like
        /// keeps callers in step with the factory names.
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// A factory with no parameters gives a message that names nothing, so its code is what
        /// sets it apart from related failures such as FileAlreadyExists, which quotes the file.
        /// </summary>
        public static VMwareClientException AlreadyExists() => Create("The virtual machine is already registered.");

        public static VMwareClientException CannotAccessVmDisk(string errorMessage) => Create($"Cannot access the virtual machine disk: {errorMessage}");

        /// <summary>
        /// The power-on factories differ only in code and wording: CannotPowerOnVm and the
        /// PowerOnFailedOnVm pair append the server's text after a colon, while the InCurrentState,
        /// InvalidPowerState and MarkedAsTemplate variants carry only the machine name.
        /// </summary>
        public static VMwareClientException CannotPowerOnVm(string vmName, string errorMessage) => Create($"Cannot power on virtual machine '{vmName}': {errorMessage}");

        public static VMwareClientException CannotPowerOnVmInCurrentState(string vmName) => Create($"Cannot power on virtual machine '{vmName}' in its current state.");

        public static VMwareClientException CannotPowerOnVmInvalidPowerState(string vmName) => Create($"Cannot power on virtual machine '{vmName}': invalid power state.");

        public static VMwareClientException CannotPowerOnVmMarkedAsTemplate(string vmName) => Create($"Cannot power on virtual machine '{vmName}': it is marked as a template.");

        public static VMwareClientException DataCenterMismatch() => Create("The resource pool and the folder belong to different datacenters.");

        /// <summary>
        /// Arguments go in by string interpolation, which turns null into empty text, so
        /// DataCenterNotFound(null) gives "Datacenter '' was not found." instead of throwing.
        /// </summary>
        public static VMwareClientException DataCenterNotFound(string datacenterName) => Create($"Datacenter '{datacenterName}' was not found.");

        public static VMwareClientException DeviceCannotBeHotAdded() => Create("The device cannot be hot-added to the running virtual machine.");

        public static VMwareClientException FailedToUpgradeVm(string vmName, string errorMessage) => Create($"Failed to upgrade the hardware of virtual machine '{vmName}': {errorMessage}");

        public static VMwareClientException FileAlreadyExists(string fileName) => Create($"File '{fileName}' already exists.");

        public static VMwareClientException HostCommunicationFailed() => Create("Communication with the host failed.");

        /// <summary>
        /// entityType comes before the quoted name, so InSufficientPermissions("datastore", "ds1")
        /// reads "Insufficient permissions on datastore 'ds1'."; the code keeps the member's
        /// capital S exactly.
        /// </summary>
        public static VMwareClientException InSufficientPermissions(string entityType, string entityName) => Create($"Insufficient permissions on {entityType} '{entityName}'.");

        public static VMwareClientException InvalidArgument() => Create("An argument is not valid.");

        public static VMwareClientException InvalidDatastore(string path) => Create($"The datastore of '{path}' is not valid.");

        public static VMwareClientException InvalidDeviceBacking(string vmName, string errorMessage) => Create($"Invalid device backing on virtual machine '{vmName}': {errorMessage}");

        public static VMwareClientException MaximumNumberOfVmsExceeded() => Create("The maximum number of virtual machines is exceeded.");

        /// <summary>
        /// Ambiguous lookups are reported by the key searched on: the instance UUID here, or the
        /// name or path together with the datacenter in the next two factories.
        /// </summary>
        public static VMwareClientException MultipleVirtualMachinesFound(string instanceUuid) => Create($"Several virtual machines have instance UUID '{instanceUuid}'.");

        public static VMwareClientException MultipleVirtualMachinesFoundInDataCenter(string vmName, string datacenterName) => Create($"Several virtual machines named '{vmName}' are in datacenter '{datacenterName}'.");

        public static VMwareClientException MultipleVirtualMachinesWithPathNameFoundInDataCenter(string vmPathName, string datacenterName) => Create($"Several virtual machines with path '{vmPathName}' are in datacenter '{datacenterName}'.");

        public static VMwareClientException NotSupported() => Create("The operation is not supported.");

        public static VMwareClientException ObjectPropertiesNull() => Create("The server returned no properties for the object.");

        public static VMwareClientException OperationNotAllowedInCurrentState() => Create("The operation is not allowed in the current state.");

        public static VMwareClientException PowerOnFailedOnVm(string vmName, string errorMessage) => Create($"Power on failed on virtual machine '{vmName}': {errorMessage}");

        public static VMwareClientException PowerOnFailedOnVmDueToFileNotFound(string vmName, string errorMessage) => Create($"Power on failed on virtual machine '{vmName}' because a file was not found: {errorMessage}");

        public static VMwareClientException ProcessNotFoundInGuestVm() => Create("The process was not found in the guest.");

        /// <summary>
        /// The message puts the machine name first, then the host, then the server's text, in that
        /// parameter order.
        /// </summary>
        public static VMwareClientException ShadowVmCreationFailed(string vmName, string hostName, string errorMessage) => Create($"Shadow virtual machine '{vmName}' on host '{hostName}' failed: {errorMessage}");

        /// <summary>
        /// The process id arrives as text, so a numeric pid is converted before the call, and it
        /// appears unquoted in the message.
        /// </summary>
        public static VMwareClientException TerminateProcessInGuestFailed(string pid, string errorMessage) => Create($"Terminating process {pid} in the guest failed: {errorMessage}");

        public static VMwareClientException UnableToCommunicateWithHost(string vmName) => Create($"Unable to communicate with the host of virtual machine '{vmName}'.");

        /// <summary>
        /// Both controller factories quote the type text as passed, so an empty type shows as ''.
        /// </summary>
        public static VMwareClientException UnexpectedSataControllerType(string controllerType) => Create($"Unexpected SATA controller type '{controllerType}'.");

        public static VMwareClientException UnexpectedScsiControllerType(string controllerType) => Create($"Unexpected SCSI controller type '{controllerType}'.");

        /// <summary>
        /// The most general factory: the server's text follows a fixed prefix, and only the code
        /// VimException sets it apart from the specific factories.
        /// </summary>
        public static VMwareClientException VimException(string errorMessage) => Create($"The server reported an error: {errorMessage}");

        public static VMwareClientException VirtualMachineNotFound(string instanceUuid) => Create($"Virtual machine '{instanceUuid}' was not found.");

        public static VMwareClientException VirtualMachineNotFoundInDatacenter(string vmName, string datacenterName) => Create($"Virtual machine '{vmName}' was not found in datacenter '{datacenterName}'.");

        public static VMwareClientException VirtualMachineWithPathNameNotFoundInDatacenter(string vmPathName, string datacenterName) => Create($"Virtual machine with path '{vmPathName}' was not found in datacenter '{datacenterName}'.");

        public static VMwareClientException VmDataCenterNotFound(string vmName) => Create($"The datacenter of virtual machine '{vmName}' was not found.");

        public static VMwareClientException VmMustBePoweredOff(string vmName) => Create($"Virtual machine '{vmName}' must be powered off.");

        /// <summary>
        /// [CallerMemberName] makes the compiler pass the calling member's name when no errorCode
        /// is given, so VmMustBePoweredOff("web01") yields ErrorCode "VmMustBePoweredOff" and the
        /// message "Virtual machine 'web01' must be powered off."; passing errorCode explicitly
        /// overrides this, and renaming a factory changes the code that callers compare against.
        /// </summary>
        private static VMwareClientException Create(string message, [CallerMemberName] string errorCode = null) => new VMwareClientException(errorCode, message);
    }
}
