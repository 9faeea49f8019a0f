// The contract mirrors of the Vim25Api types: the virtual machine's configuration, summary, layout and snapshot data objects.
using System;
using VMware.Interfaces.Models;

namespace VMware.Interfaces.Contracts.Generated
{
    public class VirtualMachineConfigInfo
    {
        public string Name { get; set; }
        public string GuestId { get; set; }
        public bool Template { get; set; }
        /// <summary>
        /// Says whether tracking is on; VirtualMachineCapability.ChangeTrackingSupported says
        /// whether it can be.
        /// </summary>
        public bool ChangeTrackingEnabled { get; set; }
        public VirtualMachineConfigInfoDatastoreUrlPair[] datastoreUrl { get; set; }
        /// <summary>
        /// Each entry is a key with an untyped object value that needs a type test or ToString.
        /// </summary>
        public OptionValue[] ExtraConfig { get; set; }
        public string GuestFullName { get; set; }
        public string Firmware { get; set; }
        /// <summary>
        /// Hardware.Device holds every device, whether controller, disk or adapter, in one array,
        /// so each kind is picked out by type test.
        /// </summary>
        public VirtualHardware Hardware { get; set; }
        public string InstanceUuid { get; set; }
        public string Uuid { get; set; }
        public string Version { get; set; }
        public string Annotation { get; set; }
    }

    public class VirtualMachineConfigInfoDatastoreUrlPair
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class VirtualHardware
    {
        public int NumCPU { get; set; }
        /// <summary>
        /// Sockets are NumCPU divided by NumCoresPerSocket, so 8 CPUs at 4 cores per socket make 2;
        /// VmUpdateInfo holds these counts as text, which must be parsed before they go into
        /// VirtualMachineConfigSpec's nullable ints.
        /// </summary>
        public int NumCoresPerSocket { get; set; }
        /// <summary>
        /// int here, but long? on VirtualMachineConfigSpec.
        /// </summary>
        public int MemoryMB { get; set; }
        public VirtualDevice[] Device { get; set; }
    }

    public class OptionValue
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class VirtualMachineCapability
    {
        public bool ChangeTrackingSupported { get; set; }
    }

    public class VirtualMachineSummary
    {
        public VirtualMachineConfigSummary Config { get; set; }
        public VirtualMachineGuestSummary Guest { get; set; }
        public VirtualMachineRuntimeInfo Runtime { get; set; }
    }

    public class VirtualMachineConfigSummary
    {
        public string Name { get; set; }
        public bool Template { get; set; }
        public string VmPathName { get; set; }
        /// <summary>
        /// The summary counts are nullable, so an unreported count is null, not 0.
        /// </summary>
        public int? MemorySizeMB { get; set; }
        public int? NumCpu { get; set; }
        public int? NumEthernetCards { get; set; }
        public int? NumVirtualDisks { get; set; }
        public string Uuid { get; set; }
        public string InstanceUuid { get; set; }
        public string GuestId { get; set; }
        public string GuestFullName { get; set; }
        public string Annotation { get; set; }
    }

    public class VirtualMachineGuestSummary
    {
        public string GuestId { get; set; }
        public string GuestFullName { get; set; }
        public VirtualMachineToolsStatus ToolsStatus { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
    }

    public class VirtualMachineRuntimeInfo
    {
        public IManagedObjectReference Host { get; set; }
        public VirtualMachineConnectionState ConnectionState { get; set; }
        public VirtualMachinePowerState PowerState { get; set; }
        /// <summary>
        /// Set while the machine waits for an answer; Choice.DefaultIndex indexes
        /// Choice.ChoiceInfo, so index 1 picks the second option, whose Key identifies it.
        /// </summary>
        public VirtualMachineQuestionInfo Question { get; set; }
        public DateTime? BootTime { get; set; }
    }

    public class VirtualMachineQuestionInfo
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public ChoiceOption Choice { get; set; }
    }

    public class ChoiceOption
    {
        public ElementDescription[] ChoiceInfo { get; set; }
        public int DefaultIndex { get; set; }
    }

    public class Description
    {
        public string Label { get; set; }
        public string Summary { get; set; }
    }

    public class ElementDescription : Description
    {
        /// <summary>
        /// Key identifies the entry; Label and Summary from Description are its readable text.
        /// </summary>
        public string Key { get; set; }
    }

    public class VirtualMachineMessage
    {
    }

    public class VAppProductInfo
    {
    }

    public class ManagedByInfo
    {
    }

    public class FaultToleranceConfigInfo
    {
    }

    public class VirtualMachineFileLayout
    {
        /// <summary>
        /// Each entry's Key matches a VirtualDisk.Key and DiskFile lists that disk's files, so a
        /// disk's files are found by joining on Key.
        /// </summary>
        public VirtualMachineFileLayoutDiskLayout[] Disk { get; set; }
    }

    public class VirtualMachineFileLayoutDiskLayout
    {
        public int Key { get; set; }
        public string[] DiskFile { get; set; }
    }

    public class VirtualMachineFileLayoutEx
    {
    }

    public class VirtualMachineFileLayoutExDiskUnit
    {
    }

    public class VirtualMachineFileLayoutExDiskLayout
    {
    }

    public class VirtualMachineFileLayoutExSnapshotLayout
    {
    }

    public class VirtualMachineFileLayoutExFileInfo
    {
    }

    public class VirtualMachineSnapshotInfo
    {
        public IManagedObjectReference CurrentSnapshot { get; set; }
        /// <summary>
        /// Snapshots form a tree: RootSnapshotList holds the roots and each node's
        /// ChildSnapshotList its children, so finding one means walking every branch;
        /// CurrentSnapshot refers to one node.
        /// </summary>
        public VirtualMachineSnapshotTree[] RootSnapshotList { get; set; }
    }

    public class VirtualMachineSnapshotTree
    {
        public IManagedObjectReference Snapshot { get; set; }
        public ManagedObjectReference Vm { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public DateTime CreateTime { get; set; }
        public VirtualMachinePowerState State { get; set; }
        public bool Quiesced { get; set; }
        public VirtualMachineSnapshotTree[] ChildSnapshotList { get; set; }
    }

    public class DiskChangeInfo
    {
        public long StartOffset { get; set; }
        public long Length { get; set; }
        /// <summary>
        /// Extents lie within the range from StartOffset for Length bytes; an extent at Start 4096
        /// with Length 8192 ends at offset 12288.
        /// </summary>
        public DiskChangeExtent[] ChangedArea { get; set; }
    }

    public class DiskChangeExtent
    {
        public long Start { get; set; }
        public long Length { get; set; }
    }

    public class VirtualMachineConfigSpec
    {
        public string Name { get; set; }
        public string GuestId { get; set; }
        public VirtualMachineFileInfo Files { get; set; }
        public long? MemoryMB { get; set; }
        public int? NumCPUs { get; set; }
        public int? NumCoresPerSocket { get; set; }
        /// <summary>
        /// Members left null leave that setting as it is; devices change only through DeviceChange.
        /// </summary>
        public VirtualDeviceConfigSpec[] DeviceChange { get; set; }
        public OptionValue[] ExtraConfig { get; set; }
    }

    public class VirtualMachineProfileSpec
    {
    }

    public class VirtualMachineFileInfo
    {
        public string VmPathName { get; set; }
        public string LogDirectory { get; set; }
        public string SnapshotDirectory { get; set; }
        public string SuspendDirectory { get; set; }
    }

    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation Operation { get; set; }
        /// <summary>
        /// FileOperation is nullable and null means no backing file is created, destroyed or
        /// replaced, so an add with create makes a new disk file while an add with null attaches an
        /// existing one.
        /// </summary>
        public VirtualDeviceConfigSpecFileOperation? FileOperation { get; set; }
        public VirtualDevice Device { get; set; }
    }
}
