// Stands in for the vSphere web-service proxy (Vim25Api): the virtual device and device backing data objects.

namespace Vim25Api
{
    public partial class VirtualDevice
    {
        /// <summary>
        /// Unlike the vSphere VirtualDevice, this stub has no slotInfo field, so the empty
        /// VirtualDeviceBusSlotInfo class is never attached to a device here.
        /// </summary>
        public int key;
        public Description deviceInfo;
        public VirtualDeviceBackingInfo backing;
        public VirtualDeviceConnectInfo connectable;
        public int? controllerKey;
        public int? unitNumber;
    }

    public partial class VirtualDeviceConnectInfo
    {
        /// <summary>
        /// The vSphere connect info also carries migrateConnect and status; this stub keeps only
        /// the three flags below.
        /// </summary>
        public bool startConnected;
        public bool allowGuestControl;
        public bool connected;
    }

    public partial class VirtualDeviceBusSlotInfo
    {
    }

    public partial class ID
    {
        public string id;
    }

    public partial class VirtualController : VirtualDevice
    {
        public int busNumber;
        public int[] device;
    }

    public partial class VirtualSCSIController : VirtualController
    {
        /// <summary>
        /// The vSphere SCSI controller also has a hotAddRemove flag, which this stub omits.
        /// </summary>
        public VirtualSCSISharing sharedBus;
        public int? scsiCtlrUnitNumber;
    }

    public partial class ParaVirtualSCSIController : VirtualSCSIController
    {
    }

    public partial class VirtualBusLogicController : VirtualSCSIController
    {
    }

    public partial class VirtualLsiLogicController : VirtualSCSIController
    {
    }

    public partial class VirtualLsiLogicSASController : VirtualSCSIController
    {
    }

    public partial class VirtualSATAController : VirtualController
    {
    }

    public partial class VirtualAHCIController : VirtualSATAController
    {
    }

    public partial class VirtualIDEController : VirtualController
    {
    }

    public partial class VirtualSIOController : VirtualController
    {
    }

    public partial class VirtualDisk : VirtualDevice
    {
        public long capacityInKB;
        public long? capacityInBytes;
        public ID vDiskId;
    }

    public partial class VirtualCdrom : VirtualDevice
    {
    }

    public partial class VirtualFloppy : VirtualDevice
    {
    }

    public partial class VirtualEthernetCard : VirtualDevice
    {
        public string addressType;
        public string macAddress;
        public bool wakeOnLanEnabled;
    }

    public partial class VirtualE1000 : VirtualEthernetCard
    {
    }

    public partial class VirtualE1000e : VirtualEthernetCard
    {
    }

    public partial class VirtualPCNet32 : VirtualEthernetCard
    {
    }

    public partial class VirtualSriovEthernetCard : VirtualEthernetCard
    {
    }

    public partial class VirtualVmxnet : VirtualEthernetCard
    {
    }

    public partial class VirtualVmxnet2 : VirtualVmxnet
    {
    }

    public partial class VirtualVmxnet3 : VirtualVmxnet
    {
    }

    public partial class VirtualDeviceBackingInfo
    {
    }

    public partial class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string fileName;
    }

    public partial class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode;
        public bool thinProvisioned;
        public bool thinProvisionedSpecified;
        public bool eagerlyScrub;
        public bool eagerlyScrubSpecified;
        public string uuid;
    }

    public partial class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string lunUuid;
        public string compatibilityMode;
        public string diskMode;
        public string uuid;
    }

    public partial class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName;
    }

    public partial class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
        public ManagedObjectReference network;
    }

    public partial class VirtualDeviceRemoteDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        /// <summary>
        /// The vSphere remote device backing also has useAutoDetect, which this stub lacks.
        /// </summary>
        public string deviceName;
    }

    public partial class VirtualCdromRemotePassthroughBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
        public bool exclusive;
    }

    public partial class VirtualFloppyRemoteDeviceBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
    }

    public partial class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo
    {
        public DistributedVirtualSwitchPortConnection port;
    }

    public partial class DistributedVirtualSwitchPortConnection
    {
        public string switchUuid;
        public string portgroupKey;
    }

    public partial class VirtualPCIController : VirtualController
    {
    }
}
