using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using VMware.Interfaces.Contracts;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;
using VMware.Interfaces.Operations;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.InfraContracts;
using VMware.VSphere.Management.Logger;
using VMware.VSphere.Management.Models;

namespace VMware.VSphere.Management.Operations
{
    /// <summary>
    /// Power, snapshot, replica disk, device and guest file operations, with the helpers that the
    /// other parts of this class call.
    /// </summary>
    public partial class VirtualMachineOperations : IVirtualMachineOperations
    {
        /// <summary>
        /// How long WaitForMachineBooted waits for the guest to report its host name.
        /// </summary>
        internal static TimeSpan MachineBootTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long OnOffMachine waits for the power-off task.
        /// </summary>
        private static readonly TimeSpan OnOffPowerOffExpiry = TimeSpan.FromMinutes(5);

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Returns the view of the VM's host, with the properties HostSystemView reads.
        /// </summary>
        public IHostSystem GetHostView(IVirtualMachine vmView)
        {
            Vim25Api.ManagedObjectReference hostMoRef = VMwareReverseMapperProfile.Mapper.Map<Vim25Api.ManagedObjectReference>(vmView.Summary.Runtime.Host);
            return new HostSystemView(service, serviceContent, VSphereUtilities.GetEntityViewByProperties(hostMoRef, HostSystemView.HostProperties, service, serviceContent));
        }

        public void OnOffMachine(IVirtualMachine vmView)
        {
            PowerOn(vmView);
            // The power state changed on the server, and PowerOff decides from the view.
            UpdateVmView(vmView);
            PowerOff(vmView, OnOffPowerOffExpiry, force: true);
        }

        public void CheckGuestOsFullName(IVirtualMachine vmView, string guestId)
        {
            if (string.Equals(vmView.Summary.Config.GuestId, guestId, StringComparison.OrdinalIgnoreCase))
            {
                VSphereDiagnostics.TraceInformation("Virtual machine {0} already has guest id {1}.", vmView.Name, guestId);
                return;
            }

            VSphereDiagnostics.TraceInformation("Setting guest id {0} on virtual machine {1}.", guestId, vmView.Name);
            ReconfigureVm(vmView, new VirtualMachineConfigSpec { GuestId = guestId });
        }

        /// <summary>
        /// Removes the CD-ROMs and floppies, and the network adapters unless the VM is an existing
        /// one whose adapters are kept, so that UpdateVm can add them again from the source.
        /// </summary>
        public void RemoveDevices(IVirtualMachine vmView, bool usingExistingVm)
        {
            var deviceChange = vmView.Config.Hardware.Device
                .Where(device => device is VirtualCdrom || device is VirtualFloppy || (!usingExistingVm && device is VirtualEthernetCard))
                .Select(device => new VirtualDeviceConfigSpec { Operation = VirtualDeviceConfigSpecOperation.remove, Device = device })
                .ToList();

            VSphereDiagnostics.TraceInformation("Removing {0} devices from virtual machine {1}.", deviceChange.Count, vmView.Name);
            if (deviceChange.Any())
            {
                ReconfigureVm(vmView, deviceChange);
            }
        }

        public IManagedObjectReference CreateSnapshot(IVirtualMachine vmView, string snapshotName, string description, bool memory, bool quiesce, CancellationToken cancellationToken = default(CancellationToken))
        {
            for (int attempt = 0; ; attempt++)
            {
                IManagedObjectReference taskMoRef;
                try
                {
                    taskMoRef = vmView.CreateSnapshot_Task(snapshotName, description, memory, quiesce);
                }
                catch (FaultException ex) when (Helper.IsMethodFault(ex))
                {
                    VSphereDiagnostics.Tracer().TraceException(ex, "Failed to create snapshot {0} of virtual machine {1}.", snapshotName, vmView.Name);
                    throw new VimException(ex);
                }

                // A cancelled wait, or a task whose info can't be read, hands the task back to the
                // caller as it stands.
                var taskInfo = WaitForTask(((VSphereManagedObjectReference)taskMoRef).InternalMoRef, Timeout.InfiniteTimeSpan, cancellationToken);
                if (taskInfo?.state != Vim25Api.TaskInfoState.error)
                {
                    return taskMoRef;
                }

                string errorMessage = taskInfo.error.localizedMessage;
                if (errorMessage == VMwareConstants.VmSnapshotCountExceededErrorMessage)
                {
                    // Retrying can't help until snapshots are removed or the limit is raised.
                    var maxSnapshots = vmView.Config.ExtraConfig?.FirstOrDefault(option => string.Equals(option?.Key, VMwareConstants.VmMaxSnaphotsConfigName, StringComparison.OrdinalIgnoreCase))?.Value;
                    VSphereDiagnostics.TraceError("Virtual machine {0} has reached its snapshot limit ({1} = {2}).", vmView.Name, VMwareConstants.VmMaxSnaphotsConfigName, maxSnapshots ?? "default");
                    throw new VimException(taskInfo.error);
                }

                if (attempt >= VMwareConstants.VsphereManagementClientRetryCount)
                {
                    throw new VimException(taskInfo.error);
                }

                VSphereDiagnostics.TraceWarning("Creating snapshot {0} of virtual machine {1} failed: {2}. Retrying in {3} seconds.", snapshotName, vmView.Name, errorMessage, VMwareConstants.DefaultRetryIntervalInSeconds);
                if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(VMwareConstants.DefaultRetryIntervalInSeconds)))
                {
                    return taskMoRef;
                }
            }
        }

        public void RevertSnapshot(IVirtualMachine vmView, VirtualMachineSnapshotTree snapshot, bool suppressPowerOn = false)
        {
            RunVmTask(vmView, "Reverting to snapshot " + snapshot.Name, () => vmView.RevertSnapshot_Task(snapshot.Snapshot, suppressPowerOn));
        }

        public void RemoveSnapshot(IVirtualMachine vmView, VirtualMachineSnapshotTree snapshot, bool removeChildren, bool consolidate)
        {
            RunVmTask(vmView, "Removing snapshot " + snapshot.Name, () => vmView.RemoveSnapshot_Task(snapshot.Snapshot, removeChildren, consolidate));
        }

        /// <summary>
        /// Removes every snapshot and consolidates the disks into their base files.
        /// </summary>
        public void MergeSnapShots(IVirtualMachine vmView)
        {
            RunVmTask(vmView, "Removing all snapshots", () => vmView.RemoveAllSnapshots_Task(true));
        }

        public IManagedObjectReference ConsolidateVMDisksAsync(IVirtualMachine vmView)
        {
            try
            {
                return vmView.ConsolidateVMDisks_Task();
            }
            catch (FaultException ex) when (Helper.IsMethodFault(ex))
            {
                VSphereDiagnostics.Tracer().TraceException(ex, "Failed to consolidate the disks of virtual machine {0}.", vmView.Name);
                throw new VimException(ex);
            }
        }

        public List<VirtualMachineSnapshotTree> GetSnapshotInfo(IVirtualMachine vmView, string snapshotName)
        {
            if (vmView.Snapshot == null)
            {
                return new List<VirtualMachineSnapshotTree>();
            }

            return EnumerateSnapshotsInternal(vmView.Snapshot.RootSnapshotList, snapshotName);
        }

        public TaskInfo GetTaskInfo(IManagedObjectReference taskMoRef)
        {
            VSphereUtilities.TryGetTaskInfo(((VSphereManagedObjectReference)taskMoRef).InternalMoRef, service, serviceContent, out var taskInfo);
            return VMwareAutoMapperProfile.Mapper.Map<TaskInfo>(taskInfo);
        }

        /// <summary>
        /// Creates on the VM the disks of the source, in the VM's folder on the given datastore, at
        /// the source's slots, adding any controller the VM lacks. A disk whose file the master
        /// target or the VM already holds is reused. Source disks of the same file name (on other
        /// datastores or folders) get the numbered _BrimeDor_NC_ suffix that CompareVmdk drops.
        /// Cluster disks are eager zeroed thick, as a shared bus requires. The result is keyed by
        /// the source disk name.
        /// </summary>
        public void ConfigureDisks(VmConfigureDiskInfo sourceHost, IVirtualMachine vmView, IVirtualMachine mtView, bool isCluster, out Dictionary<string, CreatedDiskData> createdDisks)
        {
            createdDisks = new Dictionary<string, CreatedDiskData>();
            var deviceChange = new List<VirtualDeviceConfigSpec>();
            var newDiskFiles = new Dictionary<string, DiskData>();
            var newControllerKeys = new HashSet<int>();
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string vmFolder = $"[{sourceHost.datastore_name}] {vmView.Name}/";
            int newKey = -100;

            foreach (var disk in sourceHost.disks)
            {
                string diskFile = disk.DiskName.Substring(disk.DiskName.LastIndexOfAny(new[] { '/', ']' }) + 1).Trim();
                string fileName = vmFolder + diskFile;
                for (int conflict = 1; !fileNames.Add(fileName); conflict++)
                {
                    string stem = diskFile.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase) ? diskFile.Substring(0, diskFile.Length - ".vmdk".Length) : diskFile;
                    fileName = $"{vmFolder}{stem}_BrimeDor_NC_{conflict}.vmdk";
                }

                var existingDisk = FindDiskByFileName(mtView, fileName) ?? FindDiskByFileName(vmView, fileName);
                if (existingDisk != null)
                {
                    VSphereDiagnostics.TraceInformation("Disk {0} already exists for virtual machine {1}.", fileName, vmView.Name);
                    createdDisks[disk.DiskName] = ToCreatedDiskData(existingDisk, disk.ScsiVmx);
                    continue;
                }

                var slot = disk.ScsiVmx.Split(':');
                int busNumber = int.Parse(slot[0]);
                bool isSata = disk.IdeOrScsi == "sata";
                // The reverse of the key ranges FindDiskDetails reads: SATA buses are numbered from 4.
                int controllerKey = isSata ? 15000 + busNumber - 4 : 1000 + busNumber;
                if (!vmView.Config.Hardware.Device.Any(device => device.Key == controllerKey) && newControllerKeys.Add(controllerKey))
                {
                    deviceChange.Add(isSata
                        ? NewSATAControllerSpec(busNumber - 4, disk.ControllerType ?? "VirtualAHCIController", controllerKey)
                        : NewSCSIControllerSpec(busNumber, ParseSharing(disk.ControllerMode), disk.ControllerType ?? "VirtualLsiLogicController", controllerKey));
                }

                var backing = new VirtualDiskFlatVer2BackingInfo
                {
                    FileName = fileName,
                    DiskMode = disk.IndependentPersistent ?? VirtualDiskMode.persistent.ToString(),
                    ThinProvisioned = !isCluster && disk.DiskProvisioningPolicy == DiskProvisioningPolicy.Enabled,
                    ThinProvisionedSpecified = true,
                    EagerlyScrub = isCluster || disk.DiskScrubbingPolicy == DiskScrubbingPolicy.Enabled,
                    EagerlyScrubSpecified = true,
                };
                deviceChange.Add(new VirtualDeviceConfigSpec
                {
                    Operation = VirtualDeviceConfigSpecOperation.add,
                    FileOperation = VirtualDeviceConfigSpecFileOperation.create,
                    Device = new VirtualDisk { Key = newKey--, ControllerKey = controllerKey, UnitNumber = int.Parse(slot[1]), CapacityInKB = disk.DiskSize, Backing = backing },
                });
                newDiskFiles[fileName] = disk;
            }

            if (newDiskFiles.Any())
            {
                VSphereDiagnostics.TraceInformation("Creating {0} disks for virtual machine {1}.", newDiskFiles.Count, vmView.Name);
                ReconfigureVm(vmView, deviceChange);
                UpdateVmView(vmView);
                foreach (var newDisk in newDiskFiles)
                {
                    createdDisks[newDisk.Value.DiskName] = ToCreatedDiskData(FindDiskByFileName(vmView, newDisk.Key), newDisk.Value.ScsiVmx);
                }
            }
        }

        /// <summary>
        /// Moves the created disks from the VM to free SCSI slots of the master target, which
        /// writes the replica data into them. Disks the master target already holds are skipped.
        /// </summary>
        public void AttachReplicaDisksToMasterTarget(CreatedVmInfo createdVmInfo, IVirtualMachine vmView, IVirtualMachine mtView)
        {
            var vmDeviceChange = new List<VirtualDeviceConfigSpec>();
            var mtDeviceChange = new List<VirtualDeviceConfigSpec>();
            var freeSlots = FreeScsiSlots(mtView).GetEnumerator();
            int newKey = -100;

            foreach (var createdDisk in createdVmInfo.created_disks.Values)
            {
                if (FindDiskByFileName(mtView, createdDisk.disk_name) != null)
                {
                    continue;
                }

                var vmDisk = FindDiskByFileName(vmView, createdDisk.disk_name);
                if (vmDisk != null)
                {
                    vmDeviceChange.Add(new VirtualDeviceConfigSpec { Operation = VirtualDeviceConfigSpecOperation.remove, Device = vmDisk });
                }

                if (!freeSlots.MoveNext())
                {
                    throw new InvalidOperationException($"Master target {mtView.Name} has no free SCSI slot for disk {createdDisk.disk_name}.");
                }

                VSphereDiagnostics.TraceInformation("Attaching disk {0} of {1} to master target {2} at controller {3} unit {4}.", createdDisk.disk_name, createdVmInfo.vm_name, mtView.Name, freeSlots.Current.Key, freeSlots.Current.Value);
                mtDeviceChange.Add(new VirtualDeviceConfigSpec
                {
                    Operation = VirtualDeviceConfigSpecOperation.add,
                    Device = new VirtualDisk
                    {
                        Key = newKey--,
                        ControllerKey = freeSlots.Current.Key,
                        UnitNumber = freeSlots.Current.Value,
                        CapacityInKB = createdDisk.disk_size,
                        // Independent, so snapshots of the master target leave the replica alone.
                        Backing = new VirtualDiskFlatVer2BackingInfo { FileName = createdDisk.disk_name, DiskMode = VirtualDiskMode.independent_persistent.ToString() },
                    },
                });
            }

            if (vmDeviceChange.Any())
            {
                ReconfigureVm(vmView, vmDeviceChange);
            }

            if (mtDeviceChange.Any())
            {
                ReconfigureVm(mtView, mtDeviceChange);
            }
        }

        /// <summary>
        /// Detaches, in one reconfigure, the VM's disks that are not in the protected list; the
        /// files stay. Disks match by UUID when any protected disk has one, else by file name (of
        /// the base disk when the VM has snapshots), as CompareVmdk matches them.
        /// </summary>
        public void RemoveUnprotectedDisks(List<DiskInfo> disksInfo, IVirtualMachine vmView)
        {
            bool uuidComparison = disksInfo.Any(disk => !string.IsNullOrEmpty(disk.target_disk_uuid));
            var protectedUuids = new HashSet<string>(disksInfo.Select(disk => disk.target_disk_uuid).Where(uuid => !string.IsNullOrEmpty(uuid)), StringComparer.OrdinalIgnoreCase);
            var protectedNames = new HashSet<string>(disksInfo.Select(disk => DiskFileName(disk.disk_name)), StringComparer.OrdinalIgnoreCase);

            var deviceChange = vmView.Config.Hardware.Device.OfType<VirtualDisk>()
                .Where(disk => uuidComparison
                    ? !protectedUuids.Contains(GetDiskUuid(disk) ?? string.Empty)
                    : !protectedNames.Contains(DiskFileName(BaseDiskFileName(vmView, disk))))
                .Select(disk => new VirtualDeviceConfigSpec { Operation = VirtualDeviceConfigSpecOperation.remove, Device = disk })
                .ToList<VirtualDeviceConfigSpec>();

            VSphereDiagnostics.TraceInformation("Removing {0} unprotected disks from virtual machine {1}.", deviceChange.Count, vmView.Name);
            if (deviceChange.Any())
            {
                ReconfigureVm(vmView, deviceChange);
            }
        }

        public void MakeDirectoryInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string directoryPath, bool createParentDirectories)
        {
            RunGuestFileOperation(vmView, "create directory " + directoryPath, fileManager =>
            {
                service.MakeDirectoryInGuest(fileManager, ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef, ToGuestAuthentication(guestAuth), directoryPath, createParentDirectories);
                return true;
            });
        }

        /// <summary>
        /// Returns the address to upload the file's content to.
        /// </summary>
        public string InitiateFileTransferToGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string guestFilePath,
            GuestFileAttributes fileAttributes, long fileSize, bool overwrite)
        {
            return RunGuestFileOperation(vmView, "start the upload of " + guestFilePath, fileManager =>
                service.InitiateFileTransferToGuest(
                    fileManager,
                    ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef,
                    ToGuestAuthentication(guestAuth),
                    guestFilePath,
                    VMwareReverseMapperProfile.Mapper.Map<Vim25Api.GuestFileAttributes>(fileAttributes),
                    fileSize,
                    overwrite));
        }

        public FileTransferInformation InitiateFileTransferFromGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string guestFilePath)
        {
            var transferInformation = RunGuestFileOperation(vmView, "start the download of " + guestFilePath, fileManager =>
                service.InitiateFileTransferFromGuest(fileManager, ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef, ToGuestAuthentication(guestAuth), guestFilePath));

            return new FileTransferInformation
            {
                Attributes = VMwareAutoMapperProfile.Mapper.Map<GuestFileAttributes>(transferInformation.attributes),
                Size = transferInformation.size,
                Url = transferInformation.url,
            };
        }

        /// <summary>
        /// Shuts the guest down and waits up to expiryTime for the VM to power off; a guest that
        /// refuses or takes longer is powered off.
        /// </summary>
        private void ShutdownGuest(IVirtualMachine vmView, string hostName, TimeSpan expiryTime)
        {
            VSphereDiagnostics.TraceInformation("Shutting down the guest of virtual machine {0} on host {1}.", vmView.Name, hostName);
            var vmMoRef = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;
            try
            {
                vmView.ShutdownGuest();
                var stopwatch = Stopwatch.StartNew();
                while (true)
                {
                    var runtime = (Vim25Api.VirtualMachineRuntimeInfo)VSphereUtilities.GetDynamicProperty(vmMoRef, "summary.runtime", service, serviceContent);
                    if (runtime.powerState == Vim25Api.VirtualMachinePowerState.poweredOff)
                    {
                        VSphereDiagnostics.TraceInformation("Virtual machine {0} under host {1} is powered off.", vmView.Name, hostName);
                        return;
                    }

                    var remaining = expiryTime - stopwatch.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }

                    Thread.Sleep(remaining < PollInterval ? remaining : PollInterval);
                }

                VSphereDiagnostics.TraceWarning("The guest of virtual machine {0} did not shut down within {1}.", vmView.Name, expiryTime);
            }
            catch (FaultException ex) when (Helper.IsMethodFault(ex))
            {
                VSphereDiagnostics.Tracer().TraceException(ex, "The guest of virtual machine {0} could not be shut down.", vmView.Name);
            }

            PowerOffVm(vmView, hostName, expiryTime);
        }

        /// <summary>
        /// Powers the VM off through the power-off task, waiting up to expiryTime for it. A VM that
        /// is already off is left as it is.
        /// </summary>
        private void PowerOffVm(IVirtualMachine vmView, string hostName, TimeSpan expiryTime)
        {
            Vim25Api.TaskInfo taskInfo;
            try
            {
                var taskMoRef = ((VSphereManagedObjectReference)vmView.PowerOffVM_Task()).InternalMoRef;
                taskInfo = WaitForTask(taskMoRef, expiryTime, CancellationToken.None);
            }
            catch (FaultException ex) when (Helper.IsMethodFault(ex))
            {
                var vimException = new VimException(ex);
                if (vimException.MethodFault is Vim25Api.InvalidPowerState)
                {
                    VSphereDiagnostics.TraceInformation("Virtual machine {0} is already powered off.", vmView.Name);
                    return;
                }

                throw vimException;
            }

            if (taskInfo == null)
            {
                VSphereDiagnostics.TraceWarning("Could not fetch task info while powering off VM {0} on host {1}. Assuming success.", vmView.Name, hostName);
            }
            else if (taskInfo.state == Vim25Api.TaskInfoState.error)
            {
                if (taskInfo.error.fault is Vim25Api.InvalidPowerState)
                {
                    VSphereDiagnostics.TraceInformation("Virtual machine {0} is already powered off.", vmView.Name);
                    return;
                }

                throw new VimException(taskInfo.error);
            }
            else if (taskInfo.state != Vim25Api.TaskInfoState.success)
            {
                throw new TimeoutException($"Virtual machine {vmView.Name} on host {hostName} did not power off within {expiryTime}.");
            }

            VSphereDiagnostics.TraceInformation("Virtual machine {0} under host {1} is powered off.", vmView.Name, hostName);
        }

        /// <summary>
        /// Waits until the VM with the instance UUID reports a guest host name, reading it again
        /// every poll, for at most MachineBootTimeout.
        /// </summary>
        private void CheckHostName(string instanceUuid)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                var vmView = GetVmViewByInstanceUuid(instanceUuid);
                if (!string.IsNullOrEmpty(vmView.Guest?.HostName))
                {
                    VSphereDiagnostics.TraceInformation("Virtual machine {0} has booted as {1}.", vmView.Name, vmView.Guest.HostName);
                    return;
                }

                var remaining = MachineBootTimeout - stopwatch.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    throw new TimeoutException($"Virtual machine {vmView.Name} did not report a host name within {MachineBootTimeout}.");
                }

                Thread.Sleep(remaining < PollInterval ? remaining : PollInterval);
            }
        }

        /// <summary>
        /// Answers the VM's pending question with its default choice.
        /// </summary>
        private void AnswerQuestion(IVirtualMachine vmView)
        {
            var question = vmView.Summary.Runtime.Question;
            var answer = question.Choice.ChoiceInfo[Convert.ToInt32(question.Choice.DefaultIndex)].Key;
            VSphereDiagnostics.TraceInformation("Answering question {0} of virtual machine {1} with {2}.", question.Text, vmView.Name, answer);
            vmView.AnswerQuestion(question.Id, answer);
        }

        /// <summary>
        /// Returns the VMs found under the entity, such as a datacenter, through the inventory
        /// traversal of VSphereUtilities.GetSearchFilterSpec.
        /// </summary>
        private List<VirtualMachineView> GetVmViews(Vim25Api.ManagedObjectReference beginEntity)
        {
            return VSphereUtilities.FindEntityViews(service, serviceContent, beginEntity, "VirtualMachine", VirtualMachineView.VirtualMachineProperties)
                .ConvertAll(vm => new VirtualMachineView(service, serviceContent, vm));
        }

        /// <summary>
        /// Snapshot delta files end in a six-digit "-NNNNNN.vmdk".
        /// </summary>
        private static bool IsTextMatchesSnapshotFileNamePattern(string fileName)
        {
            return Regex.IsMatch(fileName, @"-[0-9]{6}\.vmdk$");
        }

        /// <summary>
        /// Builds the floppy drives as CreateCdRomDeviceSpec builds the CD-ROMs: disconnected, with
        /// an empty remote backing, on the SIO controller 400, with negative temporary keys.
        /// </summary>
        private VirtualDeviceConfigSpec[] CreateFloppyDeviceSpec(int floppyCount)
        {
            var floppySpecs = new List<VirtualDeviceConfigSpec>();
            int key = -300;
            for (int unitNumber = 0; unitNumber < floppyCount; unitNumber++)
            {
                var floppy = new VirtualFloppy
                {
                    Backing = new VirtualFloppyRemoteDeviceBackingInfo { DeviceName = string.Empty },
                    Connectable = new VirtualDeviceConnectInfo { AllowGuestControl = true, Connected = false, StartConnected = false },
                    ControllerKey = 400,
                    Key = key--,
                    UnitNumber = unitNumber,
                };
                floppySpecs.Add(new VirtualDeviceConfigSpec { Device = floppy, Operation = VirtualDeviceConfigSpecOperation.add });
            }

            return floppySpecs.ToArray();
        }

        /// <summary>
        /// Builds one connected adapter per source NIC. On a vCenter, a network label that names a
        /// distributed port group gets a port backing on that group's switch; any other label is a
        /// standard network.
        /// </summary>
        private VirtualDeviceConfigSpec[] CreateNetworkAdapterSpec(List<NicInfo> nicInfo, bool isItvCenter, string vmName, List<DistributedVirtualPortgroupInfoEx> dvPortGroupInfo)
        {
            var networkSpecs = new List<VirtualDeviceConfigSpec>();
            int key = -400;
            foreach (var nic in nicInfo)
            {
                VirtualEthernetCard adapter;
                switch (nic.adapter_type)
                {
                    case "VirtualE1000e": adapter = new VirtualE1000e(); break;
                    case "VirtualVmxnet": adapter = new VirtualVmxnet(); break;
                    case "VirtualVmxnet2": adapter = new VirtualVmxnet2(); break;
                    case "VirtualVmxnet3": adapter = new VirtualVmxnet3(); break;
                    case "VirtualPCNet32": adapter = new VirtualPCNet32(); break;
                    default: adapter = new VirtualE1000(); break;
                }

                var portGroup = isItvCenter ? dvPortGroupInfo?.FirstOrDefault(group => string.Equals(group.PortgroupName, nic.network_label, StringComparison.OrdinalIgnoreCase)) : null;
                if (portGroup != null)
                {
                    adapter.Backing = new VirtualEthernetCardDistributedVirtualPortBackingInfo
                    {
                        Port = new DistributedVirtualSwitchPortConnection { PortgroupKey = portGroup.PortgroupKey, SwitchUuid = portGroup.SwitchUuid },
                    };
                }
                else
                {
                    adapter.Backing = new VirtualEthernetCardNetworkBackingInfo { DeviceName = nic.network_label };
                }

                adapter.Key = key--;
                adapter.AddressType = nic.address_type;
                adapter.MacAddress = nic.mac_address;
                adapter.Connectable = new VirtualDeviceConnectInfo { AllowGuestControl = true, Connected = true, StartConnected = true };
                VSphereDiagnostics.TraceInformation("Adding a {0} adapter on {1} to virtual machine {2}.", adapter.GetType().Name, nic.network_label, vmName);
                networkSpecs.Add(new VirtualDeviceConfigSpec { Device = adapter, Operation = VirtualDeviceConfigSpecOperation.add });
            }

            return networkSpecs.ToArray();
        }

        /// <summary>
        /// Gives the IP addresses the guest reports and one entry per network adapter, with the
        /// guest's view of that adapter found by device key or MAC address.
        /// </summary>
        private void FindNetworkDetails(IVirtualMachine vmView, List<DistributedVirtualPortgroupInfoEx> dvPortGroupInfo, out List<string> ipList, out List<NetworkData> networkList)
        {
            var guestNics = vmView.Guest?.Net ?? new GuestNicInfo[0];
            ipList = guestNics.Where(nic => nic.IpAddress != null).SelectMany(nic => nic.IpAddress).Distinct().ToList();
            if (ipList.Count == 0 && !string.IsNullOrEmpty(vmView.Guest?.IpAddress))
            {
                ipList.Add(vmView.Guest.IpAddress);
            }

            networkList = new List<NetworkData>();
            foreach (var adapter in vmView.Config.Hardware.Device.OfType<VirtualEthernetCard>())
            {
                var guestNic = guestNics.FirstOrDefault(nic => nic.DeviceConfigId == adapter.Key)
                    ?? guestNics.FirstOrDefault(nic => string.Equals(nic.MacAddress, adapter.MacAddress, StringComparison.OrdinalIgnoreCase));
                var networkData = new NetworkData
                {
                    AdapterType = adapter.GetType().Name,
                    AddressType = adapter.AddressType,
                    MacAddress = adapter.MacAddress,
                    Key = adapter.Key,
                    Network = guestNic?.Network,
                    // IPv4 first, as the guest may list its IPv6 addresses too.
                    MacAssociatedIp = guestNic?.IpAddress?.FirstOrDefault(ip => ip.Contains(".")) ?? guestNic?.IpAddress?.FirstOrDefault(),
                    IsDhcp = guestNic?.IpConfig?.Dhcp?.Ipv4?.Enable == true,
                    DnsIp = guestNic?.DnsConfig?.IpAddress == null ? null : string.Join(",", guestNic.DnsConfig.IpAddress),
                };

                if (adapter.Backing is VirtualEthernetCardDistributedVirtualPortBackingInfo portBacking)
                {
                    networkData.NetworkLabel = dvPortGroupInfo?.FirstOrDefault(group => group.PortgroupKey == portBacking.Port?.PortgroupKey)?.PortgroupName ?? portBacking.Port?.PortgroupKey;
                }
                else if (adapter.Backing is VirtualEthernetCardNetworkBackingInfo networkBacking)
                {
                    networkData.NetworkLabel = networkBacking.DeviceName;
                }

                networkList.Add(networkData);
            }
        }

        /// <summary>
        /// Gives the UUIDs of the disks that two or more VMs on the host share, the candidates for
        /// the cluster check of FindDiskDetails.
        /// </summary>
        private List<string> GetDiskInfo(List<IVirtualMachine> vmViews, string hostMoRefValue)
        {
            return vmViews
                .Where(vm => vm.Summary?.Runtime?.Host?.Value == hostMoRefValue && vm.Config?.Hardware?.Device != null)
                .SelectMany(vm => vm.Config.Hardware.Device.OfType<VirtualDisk>().Select(GetDiskUuid).Where(uuid => !string.IsNullOrEmpty(uuid)).Distinct())
                .GroupBy(uuid => uuid)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToList();
        }

        /// <summary>
        /// Flattens the snapshot trees, parents before their children. An empty name takes every
        /// snapshot; otherwise only those with that name at any depth.
        /// </summary>
        private List<VirtualMachineSnapshotTree> EnumerateSnapshotsInternal(VirtualMachineSnapshotTree[] snapshotTrees, string snapshotName)
        {
            var snapshots = new List<VirtualMachineSnapshotTree>();
            foreach (var snapshotTree in snapshotTrees ?? new VirtualMachineSnapshotTree[0])
            {
                if (string.IsNullOrEmpty(snapshotName) || snapshotTree.Name == snapshotName)
                {
                    snapshots.Add(snapshotTree);
                }

                snapshots.AddRange(EnumerateSnapshotsInternal(snapshotTree.ChildSnapshotList, snapshotName));
            }

            return snapshots;
        }

        /// <summary>
        /// Polls the task until it ends, the timeout passes or the token is cancelled, and returns
        /// its last info; null when the info can't be read.
        /// </summary>
        private Vim25Api.TaskInfo WaitForTask(Vim25Api.ManagedObjectReference taskMoRef, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                if (!VSphereUtilities.TryGetTaskInfo(taskMoRef, service, serviceContent, out var taskInfo))
                {
                    return null;
                }

                if (taskInfo.state == Vim25Api.TaskInfoState.success || taskInfo.state == Vim25Api.TaskInfoState.error)
                {
                    return taskInfo;
                }

                var remaining = timeout == Timeout.InfiniteTimeSpan ? PollInterval : timeout - stopwatch.Elapsed;
                if (remaining <= TimeSpan.Zero || cancellationToken.IsCancellationRequested)
                {
                    return taskInfo;
                }

                cancellationToken.WaitHandle.WaitOne(remaining < PollInterval ? remaining : PollInterval);
            }
        }

        /// <summary>
        /// Starts a task on the VM and waits for it; a failed task or a method fault comes back as
        /// VimException.
        /// </summary>
        private void RunVmTask(IVirtualMachine vmView, string operation, Func<IManagedObjectReference> startTask)
        {
            try
            {
                var taskInfo = WaitForTask(((VSphereManagedObjectReference)startTask()).InternalMoRef, Timeout.InfiniteTimeSpan, CancellationToken.None);
                if (taskInfo?.state == Vim25Api.TaskInfoState.error)
                {
                    VSphereDiagnostics.TraceError("{0} failed on virtual machine {1}: {2}", operation, vmView.Name, taskInfo.error.localizedMessage);
                    throw new VimException(taskInfo.error);
                }
            }
            catch (FaultException ex) when (Helper.IsMethodFault(ex))
            {
                VSphereDiagnostics.Tracer().TraceException(ex, "{0} failed on virtual machine {1}.", operation, vmView.Name);
                throw new VimException(ex);
            }

            VSphereDiagnostics.TraceInformation("{0} completed on virtual machine {1}.", operation, vmView.Name);
        }

        /// <summary>
        /// Runs a call on the guest operations manager's file manager, wrapping method faults as
        /// VimException as the other guest operations do.
        /// </summary>
        private T RunGuestFileOperation<T>(IVirtualMachine vmView, string operation, Func<Vim25Api.ManagedObjectReference, T> call)
        {
            try
            {
                var fileManager = (Vim25Api.ManagedObjectReference)VSphereUtilities.GetDynamicProperty(serviceContent.guestOperationsManager, "fileManager", service, serviceContent);
                return call(fileManager);
            }
            catch (FaultException e) when (Helper.IsMethodFault(e))
            {
                VSphereDiagnostics.Tracer().TraceException(e, "Failed to {0} on the guest VM {1}.", operation, vmView.Name);
                throw new VimException(e);
            }
        }

        private static Vim25Api.NamePasswordAuthentication ToGuestAuthentication(NamePasswordAuthentication guestAuth)
        {
            return new Vim25Api.NamePasswordAuthentication
            {
                password = guestAuth.password,
                username = guestAuth.username,
                interactiveSession = guestAuth.interactiveSession
            };
        }

        private static VirtualDisk FindDiskByFileName(IVirtualMachine vmView, string fileName)
        {
            return vmView.Config.Hardware.Device.OfType<VirtualDisk>()
                .FirstOrDefault(disk => string.Equals((disk.Backing as VirtualDeviceFileBackingInfo)?.FileName, fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The disk's file; with snapshots, the base disk that the layout lists first rather than
        /// the delta the backing names, as FindDiskDetails reads it.
        /// </summary>
        private static string BaseDiskFileName(IVirtualMachine vmView, VirtualDisk disk)
        {
            var fileName = ((VirtualDeviceFileBackingInfo)disk.Backing).FileName;
            var layout = vmView.Snapshot == null ? null : vmView.Layout?.Disk?.FirstOrDefault(diskLayout => diskLayout.Key == disk.Key);
            return layout?.DiskFile?.FirstOrDefault() ?? fileName;
        }

        private static CreatedDiskData ToCreatedDiskData(VirtualDisk disk, string scsiId)
        {
            return new CreatedDiskData
            {
                disk_name = ((VirtualDeviceFileBackingInfo)disk.Backing).FileName,
                disk_uuid = GetDiskUuid(disk),
                scsi_id = scsiId,
                disk_size = disk.CapacityInKB,
            };
        }

        /// <summary>
        /// The disk's UUID as FindDiskDetails reads it: the backing UUID, or the LUN UUID of a raw
        /// mapping that is not in virtual mode.
        /// </summary>
        private static string GetDiskUuid(VirtualDisk disk)
        {
            if (disk.Backing is VirtualDiskRawDiskMappingVer1BackingInfo rawBacking)
            {
                return string.Compare(rawBacking.CompatibilityMode, "virtualmode", StringComparison.OrdinalIgnoreCase) == 0 ? rawBacking.Uuid : rawBacking.LunUuid;
            }

            return (disk.Backing as VirtualDiskFlatVer2BackingInfo)?.Uuid;
        }

        /// <summary>
        /// The file name without its folder, datastore and _BrimeDor_NC_ suffix.
        /// </summary>
        private static string DiskFileName(string diskName)
        {
            return Regex.Replace(diskName.Substring(diskName.LastIndexOfAny(new[] { '/', ']' }) + 1).Trim(), @"_BrimeDor_NC_(\d)+", string.Empty);
        }

        private static VirtualSCSISharing ParseSharing(string controllerMode)
        {
            return Enum.TryParse(controllerMode, out VirtualSCSISharing sharing) ? sharing : VirtualSCSISharing.noSharing;
        }

        /// <summary>
        /// The free units of the VM's SCSI controllers, in bus order; unit 7 is the controller's own.
        /// </summary>
        private static IEnumerable<KeyValuePair<int, int>> FreeScsiSlots(IVirtualMachine vmView)
        {
            var devices = vmView.Config.Hardware.Device;
            foreach (var controller in devices.OfType<VirtualSCSIController>().OrderBy(controller => controller.BusNumber))
            {
                var usedUnits = devices.Where(device => device.ControllerKey == controller.Key).Select(device => device.UnitNumber).ToList();
                for (int unitNumber = 0; unitNumber < 16; unitNumber++)
                {
                    if (unitNumber != 7 && !usedUnits.Contains(unitNumber))
                    {
                        yield return new KeyValuePair<int, int>(controller.Key, unitNumber);
                    }
                }
            }
        }
    }
}
