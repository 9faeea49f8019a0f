// The contract mirrors of the Vim25Api types: the virtual device and device backing data objects.

namespace VMware.Interfaces.Contracts.Generated
{
    /// <summary>
    /// Root of the device hierarchy, where the device kind is the runtime subclass and is found by
    /// type test. Key identifies a device within one machine, ControllerKey holds its controller's
    /// Key and UnitNumber its slot there; both are nullable, so an absent value is null, not 0.
    /// </summary>
    public class VirtualDevice
    {
        public int Key { get; set; }
        public Description DeviceInfo { get; set; }
        /// <summary>
        /// Typed as the base backing, which has no fields, so a disk's file name, mode or UUID is
        /// reached only after testing for the flat or raw-mapping subclass.
        /// </summary>
        public VirtualDeviceBackingInfo Backing { get; set; }
        public VirtualDeviceConnectInfo Connectable { get; set; }
        public int? ControllerKey { get; set; }
        public int? UnitNumber { get; set; }
    }

    public class VirtualDeviceConnectInfo
    {
        public bool StartConnected { get; set; }
        public bool AllowGuestControl { get; set; }
        public bool Connected { get; set; }
    }

    public class VirtualDeviceBusSlotInfo
    {
    }

    public class ID
    {
        public string Id { get; set; }
    }

    public class VirtualController : VirtualDevice
    {
        public int BusNumber { get; set; }
        /// <summary>
        /// Lists the Keys of the devices on this controller, the reverse of each device's
        /// ControllerKey.
        /// </summary>
        public int[] Device { get; set; }
    }

    public class VirtualSCSIController : VirtualController
    {
        public VirtualSCSISharing SharedBus { get; set; }
        public int? ScsiCtlrUnitNumber { get; set; }
    }

    /// <summary>
    /// The SCSI kinds add no members, so the controller kind is known only from the runtime class.
    /// </summary>
    public class ParaVirtualSCSIController : VirtualSCSIController
    {
    }

    public class VirtualBusLogicController : VirtualSCSIController
    {
    }

    public class VirtualLsiLogicController : VirtualSCSIController
    {
    }

    public class VirtualLsiLogicSASController : VirtualSCSIController
    {
    }

    public class VirtualSATAController : VirtualController
    {
    }

    /// <summary>
    /// AHCI derives from SATA, so a VirtualSATAController test also matches it; test AHCI first
    /// when the two must differ.
    /// </summary>
    public class VirtualAHCIController : VirtualSATAController
    {
    }

    public class VirtualIDEController : VirtualController
    {
    }

    public class VirtualSIOController : VirtualController
    {
    }

    /// <summary>
    /// CapacityInKB is never null while CapacityInBytes may be: a 10 GiB disk has CapacityInKB
    /// 10485760 and, when given, CapacityInBytes 10737418240, the KB value times 1024.
    /// </summary>
    public class VirtualDisk : VirtualDevice
    {
        public long CapacityInKB { get; set; }
        public long? CapacityInBytes { get; set; }
        /// <summary>
        /// Wrapped in ID, so the text is read as VDiskId?.Id.
        /// </summary>
        public ID VDiskId { get; set; }
    }

    public class VirtualCdrom : VirtualDevice
    {
    }

    public class VirtualFloppy : VirtualDevice
    {
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string AddressType { get; set; }
        public string MacAddress { get; set; }
        public bool WakeOnLanEnabled { get; set; }
    }

    public class VirtualE1000 : VirtualEthernetCard
    {
    }

    public class VirtualE1000e : VirtualEthernetCard
    {
    }

    public class VirtualPCNet32 : VirtualEthernetCard
    {
    }

    public class VirtualSriovEthernetCard : VirtualEthernetCard
    {
    }

    /// <summary>
    /// VirtualVmxnet2 and VirtualVmxnet3 derive from this class, so a VirtualVmxnet test catches
    /// them too; test the numbered kinds first.
    /// </summary>
    public class VirtualVmxnet : VirtualEthernetCard
    {
    }

    public class VirtualVmxnet2 : VirtualVmxnet
    {
    }

    public class VirtualVmxnet3 : VirtualVmxnet
    {
    }

    public class VirtualDeviceBackingInfo
    {
    }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string FileName { get; set; }
    }

    /// <summary>
    /// ThinProvisioned and EagerlyScrub mean something only when their Specified flag is true; with
    /// the flag false the bool is just default false, so it shows the backing gave no value, not
    /// that the policy is off.
    /// </summary>
    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string DiskMode { get; set; }
        public bool ThinProvisioned { get; set; }
        public bool ThinProvisionedSpecified { get; set; }
        public bool EagerlyScrub { get; set; }
        public bool EagerlyScrubSpecified { get; set; }
        public string Uuid { get; set; }
    }

    public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string LunUuid { get; set; }
        public string CompatibilityMode { get; set; }
        public string DiskMode { get; set; }
        public string Uuid { get; set; }
    }

    public class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        /// <summary>
        /// This DeviceName and the one on VirtualDeviceRemoteDeviceBackingInfo belong to unrelated
        /// classes, so each needs its own type test.
        /// </summary>
        public string DeviceName { get; set; }
    }

    public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
        public ManagedObjectReference Network { get; set; }
    }

    public class VirtualDeviceRemoteDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string DeviceName { get; set; }
    }

    public class VirtualCdromRemotePassthroughBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
        public bool Exclusive { get; set; }
    }

    public class VirtualFloppyRemoteDeviceBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
    }

    public class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo
    {
        /// <summary>
        /// SwitchUuid and PortgroupKey together name the port group, the same pair
        /// DistributedVirtualPortgroupInfoEx carries.
        /// </summary>
        public DistributedVirtualSwitchPortConnection Port { get; set; }
    }

    public class DistributedVirtualSwitchPortConnection
    {
        public string SwitchUuid { get; set; }
        public string PortgroupKey { get; set; }
    }
}
