/*
 * Gathers disk and controller details from a vSphere virtual machine view, checks its SCSI
 * controller types, looks up VMs in a datacenter by name or datastore path, matches protected
 * disks against the VM's virtual disks, and pushes a reconfiguration spec. FindDiskDetails works
 * in two passes over the same device array: the first records controller keys in lookup maps, and
 * the second reads those maps while building one DiskData per virtual disk. CompareVmdk writes the
 * matched datastore back onto the caller's DiskInfo objects. UpdateVm builds a single
 * VirtualMachineConfigSpec and hands it to ReconfigureVm.
 */
namespace VMware.VSphere.Management.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using VMware.Interfaces.Contracts;
    using VMware.Interfaces.Contracts.Generated;
    using VMware.Interfaces.ExceptionHandling;
    using VMware.Interfaces.Models;
    using VMware.Interfaces.Operations;
    using VMware.VSphere.Management.Common;
    using VMware.VSphere.Management.Logger;
    using VMware.VSphere.Management.Models;

    /// <summary>
    /// Represents a class for performing vSphere operations on virtual machines.
    /// </summary>
    public partial class VirtualMachineOperations : IVirtualMachineOperations
    {
        /// <summary>
        /// Initialize disk array information from vCenter.
        /// </summary>
        /// <param name="vmView">VM view model object</param>
        /// <param name="diskList">List of disk UUIDs from protection task.</param>
        /// <param name="ideCount">IDE controller count</param>
        /// <param name="floppyCount">Floppy controller count</param>
        /// <param name="rdm">Indicates whether disks are managed by RDM or not.</param>
        /// <param name="cluster">Cluster type</param>
        /// <param name="diskDataList">List of all disks attached to vm.</param>
        public void FindDiskDetails(
            IVirtualMachine vmView,
            List<string> diskList,
            out int ideCount,
            out int floppyCount,
            out bool rdm,
            out string cluster,
            out List<DiskData> diskDataList)
        {
            // Each out value gets a default here, so callers receive "no", false, zero counts and
            // an empty list when the VM has no disks or controllers.
            rdm = false;
            cluster = "no";
            // These three maps are keyed by controller device key and are read in the second pass
            // through each disk's ControllerKey. Dictionary.Add throws if two controllers share a
            // key.
            var deviceKeyToDeviceName = new Dictionary<int, string>();
            var deviceKeyToControllerType = new Dictionary<int, string>();
            var deviceKeyToSharedBus = new Dictionary<int, string>();

            ideCount = 0;
            floppyCount = 0;
            diskDataList = new List<DiskData>();

            // Both passes walk this same array, and the second pass relies on every controller
            // already being recorded in the maps.
            var devices = vmView.Config.Hardware.Device;
            var configVmPathName = vmView.Summary.Config.VmPathName;

            // First pass - to find controller and store their names in map key and values.
            // Where key is deviceKey field and Value is actual controller name.
            foreach (var device in devices)
            {
                if (device is VirtualSCSIController)
                {
                    var scsiDevice = device as VirtualSCSIController;
                    // A SCSI controller enters the name, type and shared-bus maps only when
                    // ScsiCtlrUnitNumber is set; otherwise its disks fall through without a host
                    // label, cluster flag or controller mode.
                    if (scsiDevice.ScsiCtlrUnitNumber != null)
                    {
                        deviceKeyToDeviceName.Add(scsiDevice.Key, scsiDevice.DeviceInfo.Label);
                        deviceKeyToControllerType.Add(scsiDevice.Key, device.GetType().Name);
                        deviceKeyToSharedBus.Add(scsiDevice.Key, scsiDevice.SharedBus.ToString());
                    }
                }
                else if (device is VirtualSATAController)
                {
                    // SATA controllers get a name and type entry but no shared-bus entry, so their
                    // disks are never flagged as cluster disks.
                    var sataDevice = device as VirtualSATAController;
                    deviceKeyToDeviceName.Add(sataDevice.Key, sataDevice.DeviceInfo.Label);
                    deviceKeyToControllerType.Add(sataDevice.Key, device.GetType().Name);
                }
                else if (device is VirtualIDEController)
                {
                    var ideController = device as VirtualIDEController;
                    // IDE controllers add the number of devices attached to them to ideCount and
                    // get only a type entry, so their disks receive no ScsiHost value.
                    if (ideController.Device != null)
                    {
                        ideCount += ideController.Device.Count();
                        deviceKeyToControllerType.Add(ideController.Key, device.GetType().Name);
                    }
                }
                else if (device is VirtualSIOController)
                {
                    // Each VirtualSIOController counts once toward floppyCount.
                    floppyCount++;
                }
            }

            // Second pass - to find disks and its information
            foreach (var device in devices)
            {
                // Looking only for disk devices
                if (device is VirtualDisk)
                {
                    // The backing is cast directly, so a VirtualDisk whose backing is not
                    // file-based throws InvalidCastException here.
                    var vDiskDeviceBacking = (VirtualDeviceFileBackingInfo)device.Backing;
                    int keyFile = device.Key;
                    var disk = vDiskDeviceBacking.FileName;
                    // When the VM has snapshots, or the helper reports a match on the file name,
                    // the name comes from the first DiskFile of the layout entry with the same
                    // device key. If no such layout entry exists, the backing's own name is kept.
                    if (vmView.Snapshot != null || IsTextMatchesSnapshotFileNamePattern(disk))
                    {
                        VirtualMachineFileLayoutDiskLayout layout =
                            vmView.Layout.Disk.Where(d => d.Key == keyFile)
                                .FirstOrDefault();
                        if (layout != null && layout.DiskFile.Count() > 0)
                        {
                            disk = layout.DiskFile[0];
                        }
                    }

                    // Both the .vmx path and the disk path must contain a '/'. LastIndexOf returns
                    // -1 otherwise, and Substring then throws. folderName is the VM's directory
                    // without the trailing slash, and it is used below to rebuild cluster disk
                    // paths.
                    int indexFolder = configVmPathName.LastIndexOf("/");
                    int index = disk.LastIndexOf("/");
                    string folderName = configVmPathName.Substring(0, indexFolder);
                    string diskName = disk.Substring(0, index);
                    var tempDisk = new DiskData();
                    var virtualDevice = (VirtualDisk)device;
                    long diskSize = virtualDevice.CapacityInKB;
                    string lebel = virtualDevice.DeviceInfo.Label;
                    // UnitNumber is read with .Value, so a disk with no unit number throws
                    // InvalidOperationException.
                    int unitNumber = virtualDevice.UnitNumber.Value;
                    var diskType = DiskSizeType.NA;
                    var diskScrubbingPolicy = DiskScrubbingPolicy.NA;
                    var diskProvisioningPolicy = DiskProvisioningPolicy.NA;
                    // Only these two backing types fill the UUID, mode and type fields. Any other
                    // backing leaves them unset and keeps DiskSizeType.NA; the disk is still added
                    // to the list after a warning.
                    if (vDiskDeviceBacking is VirtualDiskRawDiskMappingVer1BackingInfo)
                    {
                        diskType = DiskSizeType.RDM;
                        var rDiskDeviceBacking = vDiskDeviceBacking as VirtualDiskRawDiskMappingVer1BackingInfo;
                        rdm = true;
                        tempDisk.DiskType = rDiskDeviceBacking.CompatibilityMode;
                        tempDisk.DiskMode = "Mapped RAW LUN";
                        tempDisk.IndependentPersistent = VirtualDiskMode.persistent.ToString();
                        // The RDM disk UUID defaults to the LUN UUID, and virtualmode
                        // compatibility switches it to the backing's own Uuid. CompareVmdk uses
                        // the same choice for physicalmode.
                        tempDisk.DiskUuid = rDiskDeviceBacking.LunUuid;
                        if (string.Compare(rDiskDeviceBacking.CompatibilityMode, "virtualmode", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            tempDisk.DiskUuid = rDiskDeviceBacking.Uuid;
                        }

                        // IndependentPersistent is marked independent only when DiskMode contains
                        // the text independent_persistent; every other mode keeps persistent.
                        if (rDiskDeviceBacking.DiskMode.Contains(
                                VirtualDiskMode.independent_persistent.ToString(),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            tempDisk.IndependentPersistent = VirtualDiskMode.independent_persistent.ToString();
                        }
                    }
                    else if (vDiskDeviceBacking is VirtualDiskFlatVer2BackingInfo)
                    {
                        diskType = DiskSizeType.VMDK;
                        var backingInfo = (VirtualDiskFlatVer2BackingInfo)device.Backing;
                        diskProvisioningPolicy = GetDiskProvisioningPolicy(backingInfo);
                        diskScrubbingPolicy = GetDiskScrubbingPolicy(backingInfo);
                        string diskMode = backingInfo.DiskMode;
                        string backingUuid = backingInfo.Uuid;
                        // Both independent modes keep their raw mode string as DiskType, and
                        // IndependentPersistent is set to independent_persistent for either one.
                        // Every other mode is reported as persistent.
                        if (diskMode.Contains(VirtualDiskMode.independent_nonpersistent.ToString(), StringComparison.OrdinalIgnoreCase) ||
                            diskMode.Contains(VirtualDiskMode.independent_persistent.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            tempDisk.DiskType = diskMode;
                            tempDisk.DiskMode = "Virtual Disk";
                            tempDisk.IndependentPersistent = VirtualDiskMode.independent_persistent.ToString();
                            tempDisk.DiskUuid = backingUuid;
                        }
                        else
                        {
                            tempDisk.DiskType = VirtualDiskMode.persistent.ToString();
                            tempDisk.DiskMode = "Virtual Disk";
                            tempDisk.IndependentPersistent = VirtualDiskMode.persistent.ToString();
                            tempDisk.DiskUuid = backingUuid;
                        }
                    }
                    else
                    {
                        VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(), "Unsupported device backing found {0}.", vDiskDeviceBacking.ToString());
                    }

                    string currLabel = string.Empty;
                    // ControllerKey is read with .Value and must be present on every disk.
                    int controllerKey = device.ControllerKey.Value;
                    // A position label "bus:unit" is derived from the disk's own device key. Keys
                    // 2000 to 2100 use 16 units per bus, so key 2017 gives 17/16 = 1 and 17%16 =
                    // 1, which yields "1:1". The division inside Math.Floor is already integer, so
                    // Floor has no further effect.
                    if (keyFile >= 2000 && keyFile <= 2100)
                    {
                        int regularRange = (int)Math.Floor((double)((keyFile - 2000) / 16));
                        int diskUnit = (keyFile - 2000) % 16;
                        currLabel = regularRange + ":" + diskUnit;
                        tempDisk.ScsiVmx = currLabel;
                        tempDisk.IdeOrScsi = "scsi";
                        // The controller type lookup indexes the map directly and throws
                        // KeyNotFoundException if the controller was not recorded in the first
                        // pass.
                        tempDisk.ControllerType = deviceKeyToControllerType[controllerKey];
                    }
                    else if (keyFile >= 16000 && keyFile <= 16120)
                    {
                        // SATA keys 16000 to 16120 use 30 units per bus, and the bus number is
                        // offset by 4. Key 16031 gives 31/30 + 4 = 5 and 31%30 = 1, which yields
                        // "5:1".
                        int sataRange = (int)Math.Floor((double)((keyFile - 16000) / 30)) + 4;
                        int diskUnit = (keyFile - 16000) % 30;
                        currLabel = sataRange + ":" + diskUnit;
                        tempDisk.ScsiVmx = currLabel;
                        tempDisk.IdeOrScsi = "sata";
                        tempDisk.ControllerType = deviceKeyToControllerType[controllerKey];
                    }
                    else if (keyFile >= 3000 && keyFile <= 3100)
                    {
                        // IDE keys 3000 to 3100 use the same 16-unit split, so key 3001 becomes
                        // "0:1". A key outside all three ranges leaves currLabel empty and ScsiVmx
                        // and IdeOrScsi unset.
                        int ideRange = (int)Math.Floor((double)((keyFile - 3000) / 16));
                        int diskUnit = (keyFile - 3000) % 16;
                        currLabel = ideRange + ":" + diskUnit;
                        tempDisk.ScsiVmx = currLabel;
                        tempDisk.IdeOrScsi = "ide";
                        tempDisk.ControllerType = deviceKeyToControllerType[controllerKey];
                    }

                    // ScsiHost is set only for controllers that have a label entry. The bus number
                    // in the label is then replaced by the last character of that controller's
                    // label, which int.Parse turns into a number and which throws if that
                    // character is not a digit. For example, a label ending in "1" turns "0:3"
                    // into "1:3".
                    if (deviceKeyToDeviceName.ContainsKey(controllerKey))
                    {
                        int deviceNumber = int.Parse(deviceKeyToDeviceName[controllerKey].Last().ToString());
                        tempDisk.ScsiHost = currLabel;
                        if (!currLabel.StartsWith(deviceNumber.ToString()))
                        {
                            var labelParts = currLabel.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                            currLabel = deviceNumber.ToString() + ":" + labelParts[1];
                            tempDisk.ScsiHost = currLabel;
                        }
                    }

                    tempDisk.ClusterDisk = "no";
                    // A disk counts as a cluster disk when its controller's shared bus is
                    // virtualSharing or physicalSharing, compared case-insensitively. Controllers
                    // without a shared-bus entry leave it "no".
                    if (deviceKeyToSharedBus.ContainsKey(controllerKey))
                    {
                        if ((string.Compare(
                                        deviceKeyToSharedBus[controllerKey],
                                        "virtualSharing",
                                        StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(
                                    deviceKeyToSharedBus[controllerKey],
                                    "physicalSharing",
                                    StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            tempDisk.ClusterDisk = "yes";
                        }
                    }

                    // cluster turns "yes" at the first shared disk whose UUID appears in diskList,
                    // and it stays "yes" afterwards. Shared disks met before that point keep their
                    // original names in the rename step below.
                    if (cluster != "yes" && (diskList.Find(item => item == tempDisk.DiskUuid) != null) &&
                        tempDisk.ClusterDisk == "yes")
                    {
                        cluster = "yes";
                    }

                    if (cluster == "yes" && tempDisk.ClusterDisk == "yes")
                    {
                        // The shared disk is renamed into the VM's own folder. For "[ds1]
                        // a/b_1.vmdk" with .vmx "[ds2] c/c.vmx", the last-slash substring without
                        // its final character is "/b_1.vmd", the part before the dot is "/b_1",
                        // and the result is "[ds2] c/b_1.vmdk".
                        string diskFormat = disk.Substring(index, disk.Length - index - 1);
                        var clusterIndex = diskFormat.LastIndexOf(".");
                        var dir = diskFormat.Substring(0, clusterIndex);
                        disk = folderName + dir + ".vmdk";
                    }

                    tempDisk.DiskName = disk;
                    tempDisk.DiskSize = diskSize;
                    tempDisk.DiskLabel = lebel;
                    tempDisk.DiskSizeType = diskType;
                    tempDisk.DiskProvisioningPolicy = diskProvisioningPolicy;
                    tempDisk.DiskScrubbingPolicy = diskScrubbingPolicy;
                    tempDisk.UnitNumber = unitNumber;
                    // ControllerMode is filled only from the shared-bus map, so SATA, IDE and
                    // unrecorded SCSI controllers get only a warning here.
                    if (deviceKeyToSharedBus.ContainsKey(controllerKey))
                    {
                        tempDisk.ControllerMode = deviceKeyToSharedBus[controllerKey];
                    }
                    else
                    {
                        VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(), "No controllerMode for disk: {0}.", disk);
                    }

                    tempDisk.CapacityInBytes = virtualDevice.CapacityInBytes;
                    tempDisk.VDiskId = string.Empty;
                    // VDiskId stays an empty string when the disk has no first-class disk ID.
                    if (virtualDevice.VDiskId != null)
                    {
                        tempDisk.VDiskId = virtualDevice.VDiskId.Id;
                    }

                    diskDataList.Add(tempDisk);
                }
            }
        }

        /// <summary>
        /// Verify whether VM is having different controller types or not.
        /// </summary>
        /// <param name="vmView">VM view model object</param>
        /// <returns>True does means VM is having different controller types else False.</returns>
        public bool IsVmHavingDifferentControllerTypes(IVirtualMachine vmView)
        {
            // The check uses the runtime type name of each SCSI controller device, and other
            // controller kinds are ignored.
            var devices = vmView.Config.Hardware.Device;
            bool controllerTypeExists = false;
            string controllerType = string.Empty;
            string vmName = vmView.Name;
            foreach (var vdev in devices)
            {
                if (vdev is VirtualSCSIController)
                {
                    // The first SCSI controller fixes the reference type. The loop stops at the
                    // first one whose type name differs, so a VM with zero or one SCSI controller
                    // returns false.
                    if (string.IsNullOrEmpty(controllerType))
                    {
                        controllerType = vdev.GetType().Name;
                    }
                    else if (controllerType != vdev.GetType().Name)
                    {
                        controllerTypeExists = true;
                        VSphereDiagnostics.TraceInformation(
                                VSphereDiagnostics.Tracer(),
                                "Multiple controller types exist in machine '{0}'.",
                                vmName);
                        break;
                    }
                }
            }

            return controllerTypeExists;
        }

        /// <summary>
        /// Retorieve VMWare Sclsi controller name from virtual machine view object.
        /// </summary>
        /// <param name="vmView">virtual machine view object</param>
        /// <returns>SCSI controller name</returns>
        public string GetVmScsiControllerName(IVirtualMachine vmView)
        {
            // Returns the type name of the first SCSI controller in device order, or an empty
            // string when there is none.
            string currentControllerType = string.Empty;
            var devices = vmView.Config.Hardware.Device;
            foreach (var device in devices)
            {
                if (device is VirtualSCSIController)
                {
                    currentControllerType = device.GetType().Name;
                    break;
                }
            }

            return currentControllerType;
        }

        /// <summary>
        /// Gets the virtual machine view by its name in the specified datacenter
        /// Throws exception if no virtual machine with the specified name is 
        /// found or if multiple virtual machines with the specified name is 
        /// found in the datacenter
        /// </summary>
        /// <param name="machineName">name of the virtual machine</param>
        /// <param name="datacenterView">datacenter where the virtual machine is to be found</param>
        /// <returns>virtual machine view of the virtual machine</returns>
        public IVirtualMachine GetVmViewByNameInDatacenter(string machineName, IDatacenter datacenterView)
        {
            // The datacenter's wrapped reference is unwrapped so GetVmViews can list the VMs under
            // it. The name match uses ordinal, case-sensitive Equals.
            Vim25Api.ManagedObjectReference moRef = ((VSphereManagedObjectReference)datacenterView.MoRef).InternalMoRef;
            List<VirtualMachineView> names = GetVmViews(moRef).FindAll(delegate(VirtualMachineView vm)
            {
                return vm.Name.Equals(machineName);
            });

            // Exactly one match is required: zero matches and more than one match each throw their
            // own VMwareClientException.
            if (names == null || names.Count == 0)
            {
                throw VMwareClientException.VirtualMachineNotFoundInDatacenter(machineName, datacenterView.Name);
            }
            else if (names.Count > 1)
            {
                throw VMwareClientException.MultipleVirtualMachinesFoundInDataCenter(machineName, datacenterView.Name);
            }

           return names[0];
        }

        /// <summary>
        /// Gets the virtual machine view by its VM path name in the specified datacenter
        /// Throws exception if no virtual machine with the specified VM path name is 
        /// found or if multiple virtual machines with the specified VM path name is 
        /// found in the datacenter
        /// </summary>
        /// <param name="vmPathName">VM path name of the virtual machine</param>
        /// <param name="datacenterView">datacenter where the virtual machine is to be found</param>
        /// <returns>virtual machine view of the virtual machine</returns>
        public IVirtualMachine GetVmViewByVmPathNameInDatacenter(string vmPathName, IDatacenter datacenterView)
        {
            Vim25Api.ManagedObjectReference moRef = ((VSphereManagedObjectReference)datacenterView.MoRef).InternalMoRef;
            // Matching compares the full datastore path of the .vmx file with exact,
            // case-sensitive string equality, and the same rule of exactly one match applies.
            List<VirtualMachineView> names = (from vmView in GetVmViews(moRef) where vmView.Summary.Config.VmPathName == vmPathName select vmView).ToList();

            if (names == null || names.Count == 0)
            {
                throw VMwareClientException.VirtualMachineWithPathNameNotFoundInDatacenter(vmPathName, datacenterView.Name);
            }
            else if (names.Count > 1)
            {
                throw VMwareClientException.MultipleVirtualMachinesWithPathNameFoundInDataCenter(vmPathName, datacenterView.Name);
            }

            return names[0];
        }

        /// <summary>
        /// Compare the VM disk with protection
        /// </summary>
        /// <param name="disksInfo">Disk info list.</param>
        /// <param name="vmView">VM view</param>
        /// <param name="drFolderPath">DR folder path, applicable for HyperV DR</param>
        /// <param name="vSanFolderPath">VSan folder path, applicable for HyperV DR and vSAN target VM.</param>
        /// <returns>True does means disks are present else False.</returns>
        public bool CompareVmdk(List<DiskInfo> disksInfo, IVirtualMachine vmView, string drFolderPath, string vSanFolderPath)
        {
            // A result of true needs every entry in disksInfo to match some VirtualDisk on the VM.
            // As a side effect, datastore_selected is set on each matched DiskInfo passed in by
            // the caller.
            var vmName = vmView.Name;
            var configVmPathName = vmView.Summary.Config.VmPathName;
            var uuidComparison = false;
            var matchedDisks = new List<string>();

            // If any disk has a target UUID, all disks are matched by UUID. Disks without a UUID
            // are then not matched by name, so the result is false.
            foreach (var disk in disksInfo)
            {
                var diskUuId = disk.target_disk_uuid;
                if (!string.IsNullOrEmpty(diskUuId))
                {
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Proceeding with disk uuid comparison with uuid {0}.", diskUuId);
                    uuidComparison = true;
                    break;
                }
            }

            foreach (var disk in disksInfo)
            {
                var diskName = disk.disk_name;
                // Splitting on the brackets separates the datastore from the path, so "[ds1]
                // vm/a.vmdk" becomes "ds1" and " vm/a.vmdk". Name matching later compares only the
                // last element, leading space included.
                var diskArr = diskName.Split(new[] { "[", "]" }, StringSplitOptions.RemoveEmptyEntries);
                var vSanPath = string.Empty;

                // Consider DR path. Applicable only for HyperV DR.
                if (!string.IsNullOrEmpty(drFolderPath))
                {
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "DR folder path: {0}", drFolderPath);

                    // Prepend DR folder path
                    diskArr[diskArr.Length - 1] = diskArr.Last().TrimStart();
                    diskArr[diskArr.Length - 1] = " " + drFolderPath + "/" + diskArr[diskArr.Length - 1];
                }

                // Consider vSAN folder path. Applicable only for HyperV DR and vSAN target VM.
                if (!string.IsNullOrEmpty(vSanFolderPath))
                {
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "vSan folder path: {0}", vSanFolderPath);

                    // Construct vSan folder path, it is nothing but folder_uuid/vm_uuid/folder_vmdk.vmdk
                    var vSanDiskArr = diskName.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                    vSanPath = " " + vSanFolderPath + " . " + vSanDiskArr.Last();
                }

                var vmDisks = vmView.Config.Hardware.Device;
                string diskUuid = disk.target_disk_uuid;
                if (uuidComparison)
                {
                    // In UUID mode, a protected disk without a target UUID is only logged and
                    // never added to matchedDisks, which forces the overall result to false.
                    if (!string.IsNullOrEmpty(diskUuid))
                    {
                        foreach (var vmDisk in vmDisks)
                        {
                            if (vmDisk is VirtualDisk)
                            {
                                // The UUID is read through reflection because the backing type
                                // varies. For physicalmode raw mappings the LUN UUID replaces it,
                                // as in FindDiskDetails. The first VirtualDisk whose UUID is equal
                                // wins.
                                var backingUuid = (string)vmDisk.Backing.GetType().GetProperty("Uuid").GetValue(vmDisk.Backing, null);
                                PropertyInfo propInfo = vmDisk.Backing.GetType().GetProperty("CompatibilityMode");

                                // if null then it is disk else it is Mapped RAW LUN
                                if (propInfo != null && string.Compare((string)propInfo.GetValue(vmDisk.Backing, null), "physicalmode", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    backingUuid = (string)vmDisk.Backing.GetType().GetProperty("LunUuid").GetValue(vmDisk.Backing, null);
                                }

                                if (backingUuid == diskUuid)
                                {
                                    var vDiskDeviceBacking = (VirtualDeviceFileBackingInfo)vmDisk.Backing;
                                    var disk1 = vDiskDeviceBacking.FileName;
                                    var disk1Arry = disk1.Split(new[] { "[", "]" }, StringSplitOptions.RemoveEmptyEntries);
                                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Found disk {0} based on uuid.", disk1);
                                    // datastore_selected gets the datastore name inside the
                                    // brackets, as with name matching.
                                    disk.datastore_selected = disk1Arry[0];
                                    matchedDisks.Add(diskName);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Uuid not found for disk {0}", diskName);
                    }
                }
                else
                {
                    foreach (var vmDisk in vmDisks)
                    {
                        if (vmDisk is VirtualDisk)
                        {
                            var vDiskDeviceBacking = (VirtualDeviceFileBackingInfo)vmDisk.Backing;
                            int keyFile = vmDisk.Key;
                            var disk1 = vDiskDeviceBacking.FileName;
                            // With snapshots present, each layout file whose name does not end in
                            // a dash, six digits and .vmdk overwrites disk1. The last such file in
                            // the layout is the one compared, and the result is logged.
                            if (vmView.Snapshot != null)
                            {
                                foreach (VirtualMachineFileLayoutDiskLayout layout in vmView.Layout.Disk)
                                {
                                    if (layout.Key == keyFile)
                                    {
                                        foreach (string file in layout.DiskFile)
                                        {
                                            if (!Regex.IsMatch(file, @"-[0-9]{6}\.vmdk$"))
                                            {
                                                disk1 = file;
                                                VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Base disk information collected for key {0} = {1}", keyFile, disk1);
                                            }
                                        }
                                    }
                                }
                            }

                            var disk1Arry = disk1.Split(new[] { "[", "]" }, StringSplitOptions.RemoveEmptyEntries);

                            // Drop _BrimeDor_NC_# suffix, if any, from disk name
                            diskArr[diskArr.Length - 1] = Regex.Replace(diskArr.Last(), @"_BrimeDor_NC_(\d)+", string.Empty);
                            disk1Arry[disk1Arry.Length - 1] = Regex.Replace(disk1Arry.Last(), @"_BrimeDor_NC_(\d)+", string.Empty);
                            vSanPath = Regex.Replace(vSanPath, @"_BrimeDor_NC_(\d)+", string.Empty);

                            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Comparing {0} or {1} and {2}", diskArr.Last(), vSanPath, disk1Arry.Last());
                            // A match takes either the bracket-split path or the vSAN candidate.
                            // The datastore name from the VM's own file is recorded, and the
                            // search moves on to the next protected disk.
                            if (diskArr.Last() == disk1Arry.Last() || vSanPath == disk1Arry.Last())
                            {
                                disk.datastore_selected = disk1Arry[0];
                                matchedDisks.Add(diskName);
                                break;
                            }
                        }
                    }
                }
            }

            // Returns true only when every protected disk matched.
            if (matchedDisks.Count == 0 || matchedDisks.Count < disksInfo.Count)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update techniques supported for VirtualMachine.
        /// </summary>
        /// <param name="vmView">VM view model object</param>
        /// <param name="sourceHost">VM host info</param>
        /// <param name="isItvCenter">IsItvCenter info</param>
        /// <param name="dvPortGroupInfo">Distributed switch information.</param>
        public void UpdateVm(IVirtualMachine vmView, VmUpdateInfo sourceHost, bool isItvCenter, List<DistributedVirtualPortgroupInfoEx> dvPortGroupInfo)
        {
            var vmConfigSpec = new VirtualMachineConfigSpec();
            string displayName = sourceHost.display_name;
            // The VM is renamed only when a display name is supplied and it differs from the
            // current name.
            if (!string.IsNullOrEmpty(displayName) && displayName != vmView.Name)
            {
                vmConfigSpec.Name = displayName;
            }

            var vmFile = new VirtualMachineFileInfo();
            vmFile.VmPathName = vmView.Summary.Config.VmPathName;
            // The log, snapshot and suspend directories all point at the .vmx folder, trailing
            // slash kept. For example, "[ds1] vm/vm.vmx" gives "[ds1] vm/".
            int folderSeprator = vmView.Summary.Config.VmPathName.LastIndexOf('/');
            string logsDirectory = vmView.Summary.Config.VmPathName.Substring(0, folderSeprator + 1);
            vmFile.LogDirectory = logsDirectory;
            vmFile.SnapshotDirectory = logsDirectory;
            vmFile.SuspendDirectory = logsDirectory;
            vmConfigSpec.Files = vmFile;
            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Setting log directory to {0}.", logsDirectory);

            // Set memory size
            if (!string.IsNullOrEmpty(sourceHost.memsize))
            {
                // Memory and CPU are changed only when the values differ from the current summary.
                // int.Parse throws if memsize or cpucount is not numeric.
                if (vmView.Summary.Config.MemorySizeMB != int.Parse(sourceHost.memsize))
                {
                    vmConfigSpec.MemoryMB = int.Parse(sourceHost.memsize);
                }
            }

            // Set No. of CPU's
            if (!string.IsNullOrEmpty(sourceHost.cpucount))
            {
                if (vmView.Summary.Config.NumCpu != int.Parse(sourceHost.cpucount))
                {
                    vmConfigSpec.NumCPUs = int.Parse(sourceHost.cpucount);
                    int numCoresPerSocket = Helper.ToInt(sourceHost.numCoresPerSocket);
                    // Cores per socket is sent only when the connected API version is 5.0 or
                    // later. A missing or zero value becomes 1, so the spec never carries zero
                    // cores per socket.
                    if (new Version(this.serviceContent.about.apiVersion) >= new Version(5, 0))
                    {
                        vmConfigSpec.NumCoresPerSocket = numCoresPerSocket == 0 ? 1 : numCoresPerSocket;
                    }
                }
            }

            var deviceChange = new List<VirtualDeviceConfigSpec>();

            // Add CD-ROM device spec
            VirtualDeviceConfigSpec[] cdRomSpecs = CreateCdRomDeviceSpec(int.Parse(sourceHost.ide_count));
            deviceChange.AddRange(cdRomSpecs);

            // Add Floppy drive device spec
            VirtualDeviceConfigSpec[] floppyDeviceSpecs = CreateFloppyDeviceSpec(sourceHost.floppy_device_count);
            deviceChange.AddRange(floppyDeviceSpecs);

            // Add NIC device spec
            if (sourceHost.nic_info != null)
            {
                VirtualDeviceConfigSpec[] networkSpecs = CreateNetworkAdapterSpec(sourceHost.nic_info, isItvCenter, vmView.Name, dvPortGroupInfo);
                deviceChange.AddRange(networkSpecs);
            }

            vmConfigSpec.DeviceChange = deviceChange.ToArray();

            // Set disk.enableuuid option for failover VM
            if (!string.IsNullOrEmpty(sourceHost.diskenableuuid) && sourceHost.diskenableuuid != "na")
            {
                var diskuuidoption = new OptionValue()
                {
                    Key = "disk.enableuuid",
                    Value = sourceHost.diskenableuuid == "yes" ? "true" : "false"
                };

                var options = new List<OptionValue>() { diskuuidoption };

                vmConfigSpec.ExtraConfig = options.ToArray();
            }

            // All changes above are sent as one spec, so nothing on the VM changes until this call
            // runs.
            ReconfigureVm(vmView, vmConfigSpec);
        }
    }
}
