// Stands in for the vSphere web-service proxy (Vim25Api): the virtual machine's configuration, summary, layout and snapshot data objects.
using System;

namespace Vim25Api
{
    public partial class VirtualMachineConfigInfo
    {
        /// <summary>
        /// Holds a few of the vSphere VirtualMachineConfigInfo properties; the real class also has
        /// files, tools and changeVersion, among others.
        /// </summary>
        public string name;
        public string guestId;
        public bool template;
        public bool changeTrackingEnabled;
        public VirtualMachineConfigInfoDatastoreUrlPair[] datastoreUrl;
        public OptionValue[] extraConfig;
        public string guestFullName;
        public string firmware;
        public VirtualHardware hardware;
        public string instanceUuid;
        public string uuid;
        public string version;
        public string annotation;
    }

    public partial class VirtualMachineConfigInfoDatastoreUrlPair
    {
        public string name;
        public string url;
    }

    public partial class VirtualHardware
    {
        public int numCPU;
        public int numCoresPerSocket;
        public int memoryMB;
        public VirtualDevice[] device;
    }

    public partial class OptionValue
    {
        public string key;
        public object value;
    }

    public partial class VirtualMachineCapability
    {
        public bool changeTrackingSupported;
    }

    public partial class VirtualMachineSummary
    {
        public VirtualMachineConfigSummary config;
        public VirtualMachineGuestSummary guest;
        public VirtualMachineRuntimeInfo runtime;
    }

    public partial class VirtualMachineConfigSummary
    {
        public string name;
        public bool template;
        public string vmPathName;
        public int? memorySizeMB;
        public int? numCpu;
        public int? numEthernetCards;
        public int? numVirtualDisks;
        public string uuid;
        public string instanceUuid;
        public string guestId;
        public string guestFullName;
        public string annotation;
    }

    public partial class VirtualMachineGuestSummary
    {
        public string guestId;
        public string guestFullName;
        public VirtualMachineToolsStatus toolsStatus;
        public string hostName;
        public string ipAddress;
    }

    public partial class VirtualMachineRuntimeInfo
    {
        public ManagedObjectReference host;
        public VirtualMachineConnectionState connectionState;
        public VirtualMachinePowerState powerState;
        public VirtualMachineQuestionInfo question;
        public DateTime? bootTime;
    }

    public partial class VirtualMachineQuestionInfo
    {
        public string id;
        public string text;
        public ChoiceOption choice;
    }

    public partial class ChoiceOption
    {
        public ElementDescription[] choiceInfo;
        public int defaultIndex;
    }

    public partial class Description
    {
        public string label;
        public string summary;
    }

    public partial class ElementDescription : Description
    {
        public string key;
    }

    public partial class VirtualMachineMessage
    {
    }

    public partial class VAppProductInfo
    {
    }

    public partial class ManagedByInfo
    {
    }

    public partial class FaultToleranceConfigInfo
    {
    }

    public partial class VirtualMachineFileLayout
    {
        /// <summary>
        /// Only the disk layouts are kept; the vSphere VirtualMachineFileLayout also lists config,
        /// log, snapshot and swap files.
        /// </summary>
        public VirtualMachineFileLayoutDiskLayout[] disk;
    }

    public partial class VirtualMachineFileLayoutDiskLayout
    {
        public int key;
        public string[] diskFile;
    }

    public partial class VirtualMachineFileLayoutEx
    {
    }

    public partial class VirtualMachineFileLayoutExDiskUnit
    {
    }

    public partial class VirtualMachineFileLayoutExDiskLayout
    {
    }

    public partial class VirtualMachineFileLayoutExSnapshotLayout
    {
    }

    public partial class VirtualMachineFileLayoutExFileInfo
    {
    }

    public partial class VirtualMachineSnapshotInfo
    {
        public ManagedObjectReference currentSnapshot;
        public VirtualMachineSnapshotTree[] rootSnapshotList;
    }

    public partial class VirtualMachineSnapshotTree
    {
        public ManagedObjectReference snapshot;
        public ManagedObjectReference vm;
        public string name;
        public string description;
        public int id;
        public DateTime createTime;
        public VirtualMachinePowerState state;
        public bool quiesced;
        public VirtualMachineSnapshotTree[] childSnapshotList;
    }

    public partial class DiskChangeInfo
    {
        public long startOffset;
        public long length;
        public DiskChangeExtent[] changedArea;
    }

    public partial class DiskChangeExtent
    {
        public long start;
        public long length;
    }

    public partial class VirtualMachineConfigSpec
    {
        public string name;
        public string guestId;
        public VirtualMachineFileInfo files;
        public long? memoryMB;
        public int? numCPUs;
        public int? numCoresPerSocket;
        public VirtualDeviceConfigSpec[] deviceChange;
        public OptionValue[] extraConfig;
    }

    public partial class VirtualMachineProfileSpec
    {
    }

    public partial class VirtualMachineFileInfo
    {
        public string vmPathName;
        public string logDirectory;
        public string snapshotDirectory;
        public string suspendDirectory;
    }

    public partial class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation operation;
        public VirtualDeviceConfigSpecFileOperation? fileOperation;
        public VirtualDevice device;
    }
}
