namespace VMware.VSphere.Management.InfraContracts
{
    using System.Collections.Generic;
    using Interfaces.Contracts;
    using Interfaces.Contracts.Generated;
    using Interfaces.Models;
    using Logger;
    using VMware.VSphere.Management.Common;

    /// <summary>
    /// This represents virtual machine information
    /// </summary>
    public class VirtualMachineInfo
    {
        /// <summary>
        /// Cluster Name
        /// </summary>
        private string cluster;

        /// <summary>
        /// DataCenter Name
        /// </summary>
        private string dataCenterName;

        /// <summary>
        /// The data center reference identifier
        /// </summary>
        private string dataCenterRefId;

        /// <summary>
        /// Data Store Name
        /// </summary>
        private string dataStore;

        /// <summary>
        /// List of DiskData - Contains information corresponding to virtual disks added in VM
        /// </summary>
        private List<DiskData> diskData;

        /// <summary>
        /// The count of Floppy drive in the virtual machine
        /// </summary>
        private int floppyCount;

        /// <summary>
        /// The virtual machine folder path
        /// </summary>
        private string folderPath;

        /// <summary>
        /// Host in main tanance mode
        /// </summary>
        private bool hostInMaintenanceMode;

        /// <summary>
        /// Host Power State
        /// </summary>
        private string hostPowerState;

        /// <summary>
        /// Host version
        /// </summary>
        private string hostVersion;

        /// <summary>
        /// The count of IDE Controller in the Virtual Machine
        /// </summary>
        private int ideCount;

        /// <summary>
        /// List of Ip Addresses
        /// </summary>
        private List<string> ipAddresses;

        /// <summary>
        ///  List of NetworkData - Contains information corresponding to virtual nics added in VM
        /// </summary>
        private List<NetworkData> networkData;

        /// <summary>
        /// A flag denoting whether there are rdms attached to VM
        /// </summary>
        private bool rdm;

        /// <summary>
        /// Resource pool name
        /// </summary>
        private string resourcePoolName;

        /// <summary>
        /// Virtual Machine View
        /// </summary>
        private IVirtualMachine vmView;

        /// <summary>
        /// Host Name on Which VM is Running
        /// </summary>
        private string vSphereHostName;

        /// <summary>
        /// Total count of available snapshots.
        /// </summary>
        private int snapshotCount;

        /// <summary>
        /// Host cpu information
        /// </summary>
        private CpuInfo hostCpuInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualMachineInfo" /> class.
        /// </summary>
        /// <param name="vmView">virtual machine</param>
        /// <param name="hostView">virtual machine information</param>
        /// <param name="ipAddresses">IP addresses</param>
        /// <param name="networkData">network associated with the virtual machine</param>
        /// <param name="ideCount">The count of IDE Controller in the Virtual Machine</param>
        /// <param name="floppyCount">The count of Floppy drive in the virtual machine</param>
        /// <param name="rdm">A flag denoting whether there are rdms attached to VM</param>
        /// <param name="cluster">Cluster Name</param>
        /// <param name="diskData">List of DiskData - Contains information corresponding to virtual disks added in VM</param>
        /// <param name="datacenter">data center object.</param>
        /// <param name="snapshotCount">snapshot count</param>
        public VirtualMachineInfo(IVirtualMachine vmView,
                                    IHostSystem hostView, List<string> ipAddresses,
                                    List<NetworkData> networkData, int ideCount,
                                    int floppyCount, bool rdm, string cluster,
                                    List<DiskData> diskData, IDatacenter datacenter, int snapshotCount)
        {
            this.vmView = vmView;
            // The host view must be non-null; its name, power state, maintenance flag and version
            // are copied once, so later host changes are not reflected.
            this.vSphereHostName = hostView.Name;
            this.hostPowerState = hostView.PowerState;
            this.hostInMaintenanceMode = hostView.InMaintenanceMode;
            this.hostVersion = hostView.ProductVersion;
            this.dataCenterName = string.Empty;
            this.ipAddresses = ipAddresses;
            this.networkData = networkData;
            this.ideCount = ideCount;
            this.floppyCount = floppyCount;
            this.rdm = rdm;
            this.cluster = cluster;
            this.diskData = diskData;
            // The datacenter is resolved before the snapshot count and host CPU data are stored,
            // so a malformed VmPathName throws out of the constructor here.
            this.PopuateProperties(datacenter);
            this.snapshotCount = snapshotCount;
            // A null hardware summary leaves HostCpuInfo null.
            this.hostCpuInfo = PrepareHostCpuInformation(hostView.HardwareSummary);
        }   

        /// <summary>
        /// Gets the annotations of this virtual machine
        /// </summary>
        public string Annotation
        {
            get
            {
                return this.vmView.Config.Annotation;
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether change tracking enabled.
        /// </summary>
        public bool ChangeTrackingEnabled
        {
            get
            {
                return this.vmView.Config.ChangeTrackingEnabled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether change tracking is supported.
        /// </summary>
        public bool ChangeTrackingSupported
        {
            get
            {
                return this.vmView.Capability.ChangeTrackingSupported;
            }
        }

        /// <summary>
        /// Gets the cluster this host is part of
        /// </summary>
        public string Cluster
        {
            get
            {
                return this.cluster;
            }
        }

        /// <summary>
        /// Gets the data center name.
        /// </summary>
        public string DataCenterName
        {
            get
            {
                return this.dataCenterName;
            }
        }

        /// <summary>
        /// Gets the data center reference identifier.
        /// </summary>
        public string DataCenterRefId
        {
            get
            {
                return this.dataCenterRefId;
            }
        }

        /// <summary>
        /// Gets the data stores available to this virtual machine
        /// </summary>
        public string DataStore
        {
            get
            {
                return this.dataStore;
            }
        }

        /// <summary>
        /// Gets List of DiskData - Contains information corresponding to virtual disks added in VM
        /// </summary>
        public List<DiskData> DiskData
        {
            get
            {
                return this.diskData;
            }
        }

        /// <summary>
        /// Gets a value indicating whether 'disk.enableUuid' is true
        /// </summary>
        public bool DiskEnableUuid
        {
            get
            {
                // Throws if ExtraConfig is null. Keys match case-insensitively and the first match
                // wins.
                foreach(OptionValue op in this.vmView.Config.ExtraConfig)
                {
                    if(string.Compare(op.Key, "disk.enableuuid", System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // bool.Parse throws on any value other than "true" or "false" in any case,
                        // so a malformed entry surfaces as an exception from this getter.
                        return bool.Parse((string)op.Value);
                    }
                }

                // An absent key counts as disabled.
                return false;
            }
        }

        /// <summary>
        /// Gets the display name of this resource
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.vmView.Name;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the virtual machine has efi firmware
        /// </summary>
        public bool Efi 
        {
            get
            {
                // Ordinal, case-sensitive comparison, so only the exact lowercase value "efi"
                // counts.
                return this.vmView.Config.Firmware == "efi";
            }
        }

        /// <summary>
        /// Gets a value indicating the firmware
        /// </summary>
        public string Firmware
        {
            get
            {
                return this.vmView.Config.Firmware;
            }
        }

        /// <summary>
        /// Gets Floppy Count
        /// </summary>
        public int FloppyCount
        {
            get
            {
                return this.floppyCount;
            }
        }

        /// <summary>
        /// Gets the Virtual Machine Folder Path
        /// </summary>
        public string FolderPath
        {
            get
            {
                return this.folderPath;
            }
        }

        /// <summary>
        /// Gets the guest id
        /// </summary>
        public string GuestId
        {
            get
            {
                return this.vmView.Summary.Config.GuestId;
            }
        }

        /// <summary>
        /// Gets the generic type of operating system
        /// </summary>
        public string GuestFamily
        {
            get
            {
                return this.vmView.Guest.GuestFamily;
            }
        }

        public bool HostInMaintenanceMode
        {
            get
            {
                return this.hostInMaintenanceMode;
            }
        }

        /// <summary>
        /// Gets the host name as reported by VMwareTools, if installed on the guest VM.
        /// </summary>
        public string HostName
        {
            get
            {
                return this.vmView.Guest.HostName;
            }
        }

        public string HostPowerState
        {
            get
            {
                return this.hostPowerState;
            }
        }

        public string HostVersion
        {
            get
            {
                return this.hostVersion;
            }
        }
        /// <summary>
        /// Gets IDE Count
        /// </summary>
        public int IdeCount
        {
            get
            {
                return this.ideCount;
            }
        }

        /// <summary>
        /// Gets the list of Ip addresses of the virtual machine
        /// </summary>
        public List<string> IpAddresses
        {
            get
            {
                return this.ipAddresses;
            }
        }

        /// <summary>
        /// Gets the total configured memory in MB
        /// </summary>
        public int? MemorySizeMB
        {
            get
            {
                return this.vmView.Summary.Config.MemorySizeMB;
            }
        }

        /// <summary>
        /// Gets List of NetworkData - Contains information corresponding to virtual nics added in VM 
        /// </summary>
        public List<NetworkData> NetworkData
        {
            get
            {
                return this.networkData;
            }
        }

        /// <summary>
        /// Gets the Number of CPUs
        /// </summary>
        public int? NumCpu
        {
            get
            {
                return this.vmView.Summary.Config.NumCpu;
            }
        }

        /// <summary>
        /// Gets the number of cpu cores per socket.
        /// </summary>
        public int NumCoresPerSocket
        {
            get
            {
                int cpuCoresPerSocket = 1;

                // Unlike the UUID lookup, every entry is scanned, so the last matching key wins.
                foreach(OptionValue op in this.vmView.Config.ExtraConfig)
                {
                    if (string.Compare(op.Key, "cpuid.coresPerSocket", System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // ToInt yields 0 for text that does not parse as an integer.
                        cpuCoresPerSocket = ((string)op.Value).ToInt();
                    }
                }

                // A missing, zero or unparsable value falls back to one core per socket, so
                // callers can divide by this safely. A negative value passes through unchanged.
                cpuCoresPerSocket = cpuCoresPerSocket == 0 ? 1 : cpuCoresPerSocket;
                return cpuCoresPerSocket;
            }
        }
        
        /// <summary>
        /// Gets number of virtual disks of the virtual machine.
        /// </summary>
        public int? NumVirtualDisks
        {
            get
            {
                return this.vmView.Summary.Config.NumVirtualDisks;
            }
        }
        /// <summary>
        /// Gets the Operating System
        /// </summary>
        public string OperatingSystem
        {
            get
            {
                // The guest-reported name is preferred and the configured name is the fallback, so
                // a blank guest name still gives a result.
                if (!string.IsNullOrWhiteSpace(this.vmView.Summary.Guest.GuestFullName))
                {
                    return this.vmView.Summary.Guest.GuestFullName;
                }

                return this.vmView.Summary.Config.GuestFullName;
            }
        }

        /// <summary>
        /// Gets the Power State of Virtual Machine
        /// </summary>
        public VirtualMachinePowerState PowerState
        {
            get
            {
                return this.vmView.Summary.Runtime.PowerState;
            }
        }

        /// <summary>
        /// Gets a value indicating whether there are raw disks attached
        /// </summary>
        /// <value>
        ///   <c>true</c> if there are rdms attached to VM; otherwise, <c>false</c>.
        /// </value>
        public bool Rdm
        {
            get
            {
                return this.rdm;
            }
        }

        /// <summary>
        /// Gets or sets the name of the resource pool.
        /// </summary>
        /// <value>
        /// The name of the resource pool.
        /// </value>
        public string ResourcePool
        {
            get
            {
                // A name set explicitly always takes precedence over the view's reference.
                if (!string.IsNullOrEmpty(this.resourcePoolName))
                {
                    return this.resourcePoolName;
                }
                else if (!this.Template && this.vmView.ResourcePool != null)
                {
                    // This returns the managed object reference value, not a display name.
                    return this.vmView.ResourcePool.Value;
                }
                return null;
            }

            set
            {
                this.resourcePoolName = value;
            }
        }

        /// <summary>
        /// Gets the group name of resource pool.
        /// </summary>
        public string ResourcePoolGroup
        {
            get
            {
                if (this.vmView.ResourcePool == null)
                {
                    return null;
                }

                return this.vmView.ResourcePool.Value;
            }
        }

        /// <summary>
        /// Gets the maximum available snapshots.
        /// </summary>
        public int MaxSnapshots
        {
            get
            {
                // -1 means no limit entry was found or its value could not be parsed.
                int maxSnapshotCount = -1;
                foreach (OptionValue op in this.vmView.Config.ExtraConfig)
                {
                    // Null entries are skipped here only; the other ExtraConfig lookups would
                    // throw on them.
                    if(op == null)
                    {
                        continue;
                    }

                    // Case-insensitive, so this matches the "snapshot.maxSnapshots" key as well.
                    if (string.Compare(op.Key, "snapshot.maxSnapShots", System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        try
                        {
                            // A parse failure is logged and swallowed, leaving the previous value,
                            // which is -1 unless an earlier entry parsed.
                            maxSnapshotCount = int.Parse((string)op.Value);
                        }
                        catch (System.Exception e)
                        {
                            VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), e, "Hit an exception while parsing MaxSnapshots property of vm: {0}. MaxSnapshots Value: {1}. ", this.vmView.Name, (string)op.Value);
                        }
                    }
                }

                return maxSnapshotCount;
            }
        }

        /// <summary>
        /// Gets whether this virtual machine is a template
        /// </summary>
        public bool Template
        {
            get
            {
                return this.vmView.Summary.Config.Template;
            }
        }

        /// <summary>
        /// Gets the VMware tool status
        /// </summary>
        public VirtualMachineToolsStatus? ToolsStatus
        {
            get
            {
                // Null-conditional, so a missing guest summary yields null instead of throwing.
                return vmView.Summary.Guest?.ToolsStatus;
            }
        }

        /// <summary>
        /// Gets the VMware tool version
        /// </summary>
        public string ToolsVersion
        {
            get
            {
                return this.vmView.Guest?.ToolsVersion;
            }
        }

        /// <summary>
        /// Gets the unique identifier for this virtual machine
        /// </summary>
        public string Uuid
        {
            get
            {
                return this.vmView.Config.Uuid;
            }
        }

        /// <summary>
        /// Gets the instance UUID (global identifier) for this virtual machine
        /// </summary>
        public string InstanceUuid
        {
            get
            {
                return this.vmView.Config.InstanceUuid;
            }
        }

        /// <summary>
        /// Gets the virtual machine console URL
        /// </summary>
        public string VmConsoleUrl 
        {
            get
            {
                return "NA";
            }
        }

        /// <summary>
        /// Gets the file path of the vmx for this virtual machine
        /// </summary>
        public string VmPathName
        {
            get
            {
                return this.vmView.Summary.Config.VmPathName;
            }
        }

        /// <summary>
        /// Gets the Virtual Hardware version this virtual machine is on
        /// </summary>
        public string VmxVersion
        {
            get
            {
                return this.vmView.Config.Version;
            }
        }

        /// <summary>
        /// Gets the name of the ESX on which this virtual machine is running.
        /// </summary>
        public string VSphereHostName
        {
            get
            {
                return this.vSphereHostName;
            }
        }

        /// <summary>
        /// Gets a value indicating whether Snapshot is true
        /// </summary>
        public bool Snapshot
        {
            get
            {
                // This only tells whether snapshot information exists; the count comes from the
                // constructor argument.
                return this.vmView.Snapshot != null;
            }
        }

        /// <summary>
        /// Gets snapshot count
        /// </summary>
        public int SnapshotCount
        {
            get
            {
                return this.snapshotCount;
            }
        }

        /// <summary>
        /// Gets the host cpu information.
        /// </summary>
        public CpuInfo HostCpuInfo
        {
            get
            {
                return this.hostCpuInfo;
            }
        }

        /// <summary>
        /// Populates the properties.
        /// </summary>
        /// <param name="dc">The data center.</param>
        private void PopuateProperties(IDatacenter dc)
        {
            // A missing datacenter sets both name and reference to null, overwriting the empty
            // name set in the constructor.
            if(dc == null)
            {
                this.dataCenterName = null;
                this.dataCenterRefId = null;
            }
            else
            {
                this.dataCenterName = dc.Name;
                this.dataCenterRefId = dc.MoRef.Value;
            }

            // VmPathName has the form "[datastore] folder/file.vmx"; splitting on the brackets
            // gives { "datastore", " folder/file.vmx" }.
            string[] vmPath = this.vmView.Summary.Config.VmPathName.Split(new string[] { "[", "]" }, System.StringSplitOptions.RemoveEmptyEntries);
            // The first entry is the datastore name. A path without brackets leaves the whole text
            // here and vmPath[1] then fails with an index error.
            this.dataStore = vmPath[0];

            // With no '/' in the path, LastIndexOf gives -1, so the folder path becomes empty.
            int startIndex = vmPath[1].LastIndexOf('/');
            // The trailing '/' is kept and the leading space trimmed: " folder/file.vmx" gives
            // "folder/".
            this.folderPath = vmPath[1].Substring(0, startIndex + 1).Trim();
        }

        /// <summary>
        /// Prepares the host CPU information.
        /// </summary>
        /// <param name="hostHardwareSummary">The host hardware summary.</param>
        /// <returns>returns the cpu information.</returns>
        private static CpuInfo PrepareHostCpuInformation(HostHardwareSummary hostHardwareSummary)
        {
            // Stays null when no hardware summary is available.
            CpuInfo cpuInfo = null;
            if (hostHardwareSummary != null)
            {
                cpuInfo = new CpuInfo();
                cpuInfo.ModelName = hostHardwareSummary.CpuModel;
                cpuInfo.TotalNumCores = hostHardwareSummary.NumCpuCores;
                cpuInfo.NumSockets = hostHardwareSummary.NumCpuPkgs;
            }

            return cpuInfo;
        }
    }
}
