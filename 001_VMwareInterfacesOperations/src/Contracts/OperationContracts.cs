using System.Collections.Generic;

namespace VMware.Interfaces.Contracts
{
    /// <summary>
    /// The source machine's settings that UpdateVm applies to a VM. The counts and sizes are text,
    /// as the source host reports them; "na" in diskenableuuid leaves that option alone.
    /// </summary>
    public class VmUpdateInfo
    {
        public string display_name { get; set; }

        public string memsize { get; set; }

        public string cpucount { get; set; }

        public string numCoresPerSocket { get; set; }

        public string ide_count { get; set; }

        public int floppy_device_count { get; set; }

        public List<NicInfo> nic_info { get; set; }

        public string diskenableuuid { get; set; }
    }

    /// <summary>
    /// One network adapter of the source machine. network_label names a standard network or a
    /// distributed port group.
    /// </summary>
    public class NicInfo
    {
        public string adapter_type { get; set; }

        public string address_type { get; set; }

        public string mac_address { get; set; }

        public string network_label { get; set; }
    }

    /// <summary>
    /// A distributed port group as the caller lists it for a host.
    /// </summary>
    public class DistributedVirtualPortgroupInfoEx
    {
        public string PortgroupKey { get; set; }

        public string PortgroupName { get; set; }

        public string SwitchUuid { get; set; }
    }

    /// <summary>
    /// The disks to create for a protected machine: its disks as FindDiskDetails gives them, and
    /// the datastore that receives the new files.
    /// </summary>
    public class VmConfigureDiskInfo
    {
        public string datastore_name { get; set; }

        public List<DiskData> disks { get; set; }
    }

    /// <summary>
    /// A disk created by ConfigureDisks: its file, UUID, slot and size.
    /// </summary>
    public class CreatedDiskData
    {
        public string disk_name { get; set; }

        public string disk_uuid { get; set; }

        public string scsi_id { get; set; }

        public long disk_size { get; set; }
    }

    /// <summary>
    /// A machine created for protection and its disks, keyed as ConfigureDisks returns them.
    /// </summary>
    public class CreatedVmInfo
    {
        public string vm_name { get; set; }

        public Dictionary<string, CreatedDiskData> created_disks { get; set; }
    }
}
