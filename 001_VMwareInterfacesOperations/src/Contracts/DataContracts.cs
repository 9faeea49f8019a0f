namespace VMware.Interfaces.Contracts
{
    /// <summary>
    /// One disk of a VM as FindDiskDetails reports it: its file, slot, controller, mode and size.
    /// </summary>
    public class DiskData
    {
        public string DiskName { get; set; }

        public string DiskLabel { get; set; }

        public long DiskSize { get; set; }

        public long? CapacityInBytes { get; set; }

        public string DiskUuid { get; set; }

        public string VDiskId { get; set; }

        public string DiskType { get; set; }

        public string DiskMode { get; set; }

        public string IndependentPersistent { get; set; }

        public DiskSizeType DiskSizeType { get; set; }

        public DiskProvisioningPolicy DiskProvisioningPolicy { get; set; }

        public DiskScrubbingPolicy DiskScrubbingPolicy { get; set; }

        public string IdeOrScsi { get; set; }

        public string ScsiVmx { get; set; }

        public string ScsiHost { get; set; }

        public int UnitNumber { get; set; }

        public string ControllerType { get; set; }

        public string ControllerMode { get; set; }

        public string ClusterDisk { get; set; }
    }

    /// <summary>
    /// A protected disk as the caller knows it; CompareVmdk sets datastore_selected when it finds
    /// the disk on the VM.
    /// </summary>
    public class DiskInfo
    {
        public string disk_name { get; set; }

        public string target_disk_uuid { get; set; }

        public string datastore_selected { get; set; }
    }

    /// <summary>
    /// The CPU of a host.
    /// </summary>
    public class CpuInfo
    {
        public string ModelName { get; set; }

        public short TotalNumCores { get; set; }

        public short NumSockets { get; set; }
    }

    /// <summary>
    /// A datacenter's name and reference value.
    /// </summary>
    public class DatacenterInfo
    {
        public string Name { get; set; }

        public string RefId { get; set; }
    }

    /// <summary>
    /// The guest OS family to select VMs by; none selects every VM.
    /// </summary>
    public enum OsType
    {
        none,
        Windows,
        Linux
    }

    /// <summary>
    /// How a disk is stored: a virtual disk file or a raw device mapping.
    /// </summary>
    public enum DiskSizeType
    {
        NA,
        VMDK,
        RDM
    }

    /// <summary>
    /// Whether a flat disk is eagerly scrubbed; None when the backing does not say.
    /// </summary>
    public enum DiskScrubbingPolicy
    {
        NA,
        None,
        Enabled,
        Disabled
    }

    /// <summary>
    /// Whether a flat disk is thin provisioned; None when the backing does not say.
    /// </summary>
    public enum DiskProvisioningPolicy
    {
        NA,
        None,
        Enabled,
        Disabled
    }
}
