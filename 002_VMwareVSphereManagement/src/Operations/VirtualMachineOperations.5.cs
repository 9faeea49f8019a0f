/*
 * Builds discovery records for the virtual machines that run on one host, and registers or
 * unregisters virtual machines in the vSphere inventory, turning vSphere method faults into client
 * exceptions. Both discovery methods apply the same filters in order (host match, connection
 * state, template, guest OS), then gather network, disk, datacenter and snapshot data into a
 * VirtualMachineInfo per VM. They differ only in failure handling: one logs each failed lookup and
 * keeps default values, the other drops the whole VM. RegisterVm starts a vSphere task and polls
 * it until it ends, while the two policy helpers turn optional disk backing flags into three-state
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Web.Services.Protocols;
using VMware.Interfaces.Contracts;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Models;
using VMware.Interfaces.Operations;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.InfraContracts;
using VMware.VSphere.Management.Logger;
using VMware.VSphere.Management.Models;
using Vim25Api;
using ManagedObjectReference = Vim25Api.ManagedObjectReference;
using TaskInfo = Vim25Api.TaskInfo;
using TaskInfoState = Vim25Api.TaskInfoState;
using VirtualMachineConnectionState = VMware.Interfaces.Contracts.Generated.VirtualMachineConnectionState;
using VirtualDiskFlatVer2BackingInfo = VMware.Interfaces.Contracts.Generated.VirtualDiskFlatVer2BackingInfo;

namespace VMware.VSphere.Management.Operations
{
    public partial class VirtualMachineOperations : IVirtualMachineOperations
    {
        /// <summary>
        /// Discovers VMs on hostView and keeps a VM even when its network, disk or datacenter
        /// lookup throws, filling those parts with defaults. Results follow the order of vmViews,
        /// and filtered or failed VMs are left out. hostView is read before the loop, so a null
        /// hostView or MoRef throws to the caller rather than being logged per VM.
        /// </summary>
        public List<VirtualMachineInfo> GetVmDataHandlingNullValues(List<IVirtualMachine> vmViews, IHostSystem hostView, OsType osType, List<DistributedVirtualPortgroupInfoEx> dvPortGroupInfo)
        {
            List<VirtualMachineInfo> vmInfos = new List<VirtualMachineInfo>();
            // Computed once for the whole list and the host's reference value, then passed to
            // every FindDiskDetails call below.
            List<string> diskInfo = GetDiskInfo(vmViews, hostView.MoRef.Value);
            foreach (var vm in vmViews)
            {
                try
                {
                    // Read inside the per-VM try, so a VM with missing summary or runtime data
                    // throws, is logged by the general catch, and the loop moves on to the next
                    // VM.
                    string machineHostValue = vm.Summary.Runtime.Host.Value;
                    string vmName = vm.Name;

                    // The loop will search the host directly in this scenario. VM is already choosen to find out the host
                    if ((hostView.MoRef.Value != machineHostValue))
                    {
                        // VMs whose runtime host differs from hostView are skipped with no trace
                        // entry.
                        continue;
                    }

                    // Ignore VMs in "unknown" state.
                    // Virtual machines in Unknown state or disconnected state will be ignored.
                    if (string.Compare(vm.Name, "unknown", StringComparison.OrdinalIgnoreCase) == 0 || vm.Summary.Runtime.ConnectionState != VirtualMachineConnectionState.connected)
                    {
                        // A VM named "unknown" also lands here even when connected, so the logged
                        // state can read as connected.
                        VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(), "Discovery of machine '{0}' skipped as it is in connectionState: {1}.", vmName, vm.Summary.Runtime.ConnectionState.ToString());
                        continue;
                    }

                    // Ignore if VM is a template
                    if (vm.Summary.Config.Template)
                    {
                        VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Machine '{0}' is a template.", vmName);
                        continue;
                    }

                    // Ignore unknown OS platform type
                    if ((osType != OsType.none) && (string.IsNullOrEmpty(vm.Summary.Config.GuestFullName)))
                    {
                        // Only reached when filtering by OS; with OsType.none an empty guest name
                        // passes and the VM is still collected.
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "Guest OS type is not defined for machine '{0}'. Ignoring.", vmName);
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "1. Check whether summary of virtual machine displays GuestOS information.");
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "2. If it is not displayed click on EditSettings and say OK.");
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "3. If displayed, report this issue to BrimeDor Support Team.");
                        continue;
                    }

                    // The match is a case-insensitive substring test of the enum name inside the
                    // configured guest name. For example, with osType Linux and a guest name of
                    // "CentOS 7 (64-bit)", "Linux" is not found, so the Linux branch below keeps
                    // the VM because "CentOS" is found; a name containing neither is skipped.
                    if ((osType != OsType.none) && (!VSphereUtilities.Contains(vm.Summary.Config.GuestFullName, osType.ToString(), StringComparison.OrdinalIgnoreCase)))
                    {
                        string vmOperatingSystem = vm.Summary.Config.GuestFullName;

                        // If OsType is not "Linux", skip as the OS does not match
                        if (osType != OsType.Linux)
                        {
                            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Skipped machine '{0}' (OS = {1}).", vmName, vmOperatingSystem);
                            continue;
                        }

                        // If OsType is "Linux", skip if OS is not CentOS.
                        if ((osType == OsType.Linux) && (!VSphereUtilities.Contains(vmOperatingSystem, "CentOS", StringComparison.OrdinalIgnoreCase)))
                        {
                            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Skipped machine '{0}' (OS = {1}).", vmName, vmOperatingSystem);
                            continue;
                        }
                    }

                    // Guest detail
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "###Collecting details of virtual machine {0} ###.", vm.Name);
                    // This trace only reports which name source is used: the guest summary name
                    // wins when it is not blank, otherwise the config name. The OS filters above
                    // look at the config name alone.
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), string.IsNullOrWhiteSpace(vm.Summary.Guest.GuestFullName)
                                                ? "Fetched OS name '" + vm.Summary.Config.GuestFullName + "' for machine '" + vmName + "' from Virtual machine config."
                                                : "Fetched OS name '" + vm.Summary.Guest.GuestFullName + "' for machine '" + vmName + "' from Virtual machine guest summary.");

                    // Because these are passed as out arguments, these initial empty lists are
                    // what the record receives if FindNetworkDetails throws before assigning them.
                    List<string> ipList = new List<string>();
                    List<NetworkData> networkList = new List<NetworkData>();
                    try
                    {
                        this.FindNetworkDetails(vm, dvPortGroupInfo, out ipList, out networkList);
                    }
                    catch (Exception ex)
                    {
                        VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), ex, "Failed to fetch network data for VM {0}. Error : {1} \n Stack trace : {2}", vm.Name, ex.Message, ex.StackTrace);
                    }

                    // Defaults that reach the record when FindDiskDetails throws before assigning:
                    // zero counts, not spanned, no BIOS layout and an empty disk list.
                    int diskVal = 0;
                    int controllerVal = 0;
                    bool isVolumeSpanned = false;
                    string biosDiskLayout = null;
                    List<DiskData> diskList = new List<DiskData>();
                    try
                    {
                        this.FindDiskDetails(vm, diskInfo, out diskVal, out controllerVal, out isVolumeSpanned, out biosDiskLayout, out diskList);
                    }
                    catch (Exception ex)
                    {
                        VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), ex, "Failed to fetch disk details for VM {0}. Error : {1} \n Stack trace : {2}", vm.Name, ex.Message, ex.StackTrace);
                    }

                    // Stays null and is passed to the record as is when the datacenter lookup
                    // fails.
                    IDatacenter datacenterData = null;
                    try
                    {
                        datacenterData = this.dataCenterOpts.GetDatacenterFromVmView(vm);
                    }
                    catch (Exception ex)
                    {
                        VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), ex, "Failed to fetch datacenter data for VM {0}. Error : {1} \n Stack trace : {2}", vm.Name, ex.Message, ex.StackTrace);
                    }

                    // Not wrapped like the lookups above, so a failure while enumerating snapshots
                    // drops this VM through the outer catch.
                    int numSnapshots = EnumerateSnapshots(vm).Count;

                    vmInfos.Add(new VirtualMachineInfo(
                                    vm,
                                    hostView,
                                    ipList,
                                    networkList,
                                    diskVal,
                                    controllerVal,
                                    isVolumeSpanned,
                                    biosDiskLayout,
                                    diskList,
                                    datacenterData,
                                    numSnapshots));
                }
                catch (SoapException e)
                {
                    // SOAP errors get their own message; in both catches the VM is left out and
                    // the loop continues with the next one.
                    VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), e, "Failed to discover virtual machine {0}.", vm.Name);
                }
                catch (Exception e)
                {
                    VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), e, "Unexpected exception: Failed to discover virtual machine {0}.", vm.Name);
                }
            }

            return vmInfos;
        }

        /// <summary>
        /// Same filters and record as GetVmDataHandlingNullValues, but any exception from the
        /// network, disk, datacenter or snapshot lookups drops the whole VM. The failure is logged
        /// per VM and the remaining VMs are still processed.
        /// </summary>
        public List<VirtualMachineInfo> GetVmData(List<IVirtualMachine> vmViews, IHostSystem hostView, OsType osType, List<DistributedVirtualPortgroupInfoEx> dvPortGroupInfo)
        {
            List<VirtualMachineInfo> vmInfos = new List<VirtualMachineInfo>();
            List<string> diskInfo = GetDiskInfo(vmViews, hostView.MoRef.Value);
            foreach (var vm in vmViews)
            {
                try
                {
                    string machineHostValue = vm.Summary.Runtime.Host.Value;
                    string vmName = vm.Name;

                    // The loop will search the host directly in this scenario. VM is already choosen to find out the host
                    if ((hostView.MoRef.Value != machineHostValue))
                    {
                        continue;
                    }

                    // Ignore VMs in "unknown" state.
                    // Virtual machines in Unknown state or disconnected state will be ignored.
                    if (string.Compare(vm.Name, "unknown", StringComparison.OrdinalIgnoreCase) == 0 || vm.Summary.Runtime.ConnectionState != VirtualMachineConnectionState.connected)
                    {
                        VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(), "Discovery of machine '{0}' skipped as it is in connectionState: {1}.", vmName, vm.Summary.Runtime.ConnectionState.ToString());
                        continue;
                    }

                    // Ignore if VM is a template
                    if (vm.Summary.Config.Template)
                    {
                        VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Machine '{0}' is a template.", vmName);
                        continue;
                    }

                    // Ignore unknown OS platform type
                    if ((osType != OsType.none) && (string.IsNullOrEmpty(vm.Summary.Config.GuestFullName)))
                    {
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "Guest OS type is not defined for machine '{0}'. Ignoring.", vmName);
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "1. Check whether summary of virtual machine displays GuestOS information.");
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "2. If it is not displayed click on EditSettings and say OK.");
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "3. If displayed, report this issue to BrimeDor Support Team.");
                        continue;
                    }

                    if ((osType != OsType.none) && (!VSphereUtilities.Contains(vm.Summary.Config.GuestFullName, osType.ToString(), StringComparison.OrdinalIgnoreCase)))
                    {
                        string vmOperatingSystem = vm.Summary.Config.GuestFullName;

                        // If OsType is not "Linux", skip as the OS does not match
                        if (osType != OsType.Linux)
                        {
                            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Skipped machine '{0}' (OS = {1}).", vmName, vmOperatingSystem);
                            continue;
                        }

                        // If OsType is "Linux", skip if OS is not CentOS.
                        if ((osType == OsType.Linux) && (!VSphereUtilities.Contains(vmOperatingSystem, "CentOS", StringComparison.OrdinalIgnoreCase)))
                        {
                            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Skipped machine '{0}' (OS = {1}).", vmName, vmOperatingSystem);
                            continue;
                        }
                    }

                    // Guest detail
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "###Collecting details of virtual machine {0} ###.", vm.Name);
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), string.IsNullOrWhiteSpace(vm.Summary.Guest.GuestFullName)
                                                ? "Fetched OS name '" + vm.Summary.Config.GuestFullName + "' for machine '" + vmName + "' from Virtual machine config."
                                                : "Fetched OS name '" + vm.Summary.Guest.GuestFullName + "' for machine '" + vmName + "' from Virtual machine guest summary.");

                    List<string> ipList;
                    List<NetworkData> networkList;
                    // No local try here: a failure skips straight to the outer catch and no record
                    // is added for this VM.
                    this.FindNetworkDetails(vm, dvPortGroupInfo, out ipList, out networkList);

                    int diskVal;
                    int controllerVal;
                    bool isVolumeSpanned;
                    string biosDiskLayout;
                    List<DiskData> diskList;
                    this.FindDiskDetails(vm, diskInfo, out diskVal, out controllerVal, out isVolumeSpanned, out biosDiskLayout, out diskList);

                    IDatacenter datacenterData = this.dataCenterOpts.GetDatacenterFromVmView(vm);
                    int numSnapshots = EnumerateSnapshots(vm).Count;

                    vmInfos.Add(new VirtualMachineInfo(
                                    vm,
                                    hostView,
                                    ipList,
                                    networkList,
                                    diskVal,
                                    controllerVal,
                                    isVolumeSpanned,
                                    biosDiskLayout,
                                    diskList,
                                    datacenterData,
                                    numSnapshots));
                }
                catch (SoapException e)
                {
                    VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), e, "Failed to discover virtual machine {0}.", vm.Name);
                }
                catch (Exception e)
                {
                    VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), e, "Unexpected exception: Failed to discover virtual machine {0}.", vm.Name);
                }
            }

            return vmInfos;
        }

        /// <summary>
        /// Registers the machine whose configuration file is at vmPathName under vmName in the
        /// given folder, pool and host, then returns a view loaded with
        /// VirtualMachineView.VirtualMachineProperties. The false argument is the asTemplate flag
        /// of RegisterVM_Task, so the machine is registered as a VM. Each reference is cast to
        /// VSphereManagedObjectReference, so any other implementation throws InvalidCastException,
        /// which is logged and rethrown by the last catch.
        /// </summary>
        internal IVirtualMachine RegisterVm(string vmName, string vmPathName, IManagedObjectReference folderView, IResourcePool resourcePoolView, IHostSystem hostView)
        {
            IVirtualMachine vmView = null;

            try
            {
                ManagedObjectReference taskRef = service.RegisterVM_Task(((VSphereManagedObjectReference)folderView).InternalMoRef, vmPathName, vmName,
                    false, ((VSphereManagedObjectReference)resourcePoolView.MoRef).InternalMoRef, ((VSphereManagedObjectReference)hostView.MoRef).InternalMoRef);

                // The loop has no timeout; it ends only on success (break), on error (throw) or
                // when a poll throws. States other than running, success and error are re-polled
                // without a trace entry.
                bool registerInProgress = true;
                while (registerInProgress)
                {
                    // Only the "info" property is fetched on each poll; First throws if the
                    // returned property set has no entry with that name.
                    TaskInfo info = (TaskInfo)VSphereUtilities.GetEntityViewByProperties(taskRef, new string[] { "info" }, service, serviceContent).propSet.First(prop => prop.name == "info").val;

                    if (info.state == TaskInfoState.running)
                    {
                        VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Registering of machine {0} in progress.", vmName);
                    }
                    else if (info.state == TaskInfoState.success)
                    {
                        VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Virtual machine {0} is registered to vSphere.", vmName);
                        // On success the task result holds the new VM's reference, which is read
                        // again with the full property list to build the view.
                        var vmObjectContent = VSphereUtilities.GetEntityViewByProperties((ManagedObjectReference)info.result, VirtualMachineView.VirtualMachineProperties, service, serviceContent);
                        vmView = new VirtualMachineView(service, serviceContent, vmObjectContent);
                        break;
                    }
                    else if (info.state == TaskInfoState.error)
                    {
                        // dynamic is used only to read the runtime type name of the fault for the
                        // trace message.
                        dynamic fault = info.error.fault;
                        string faultMethod = fault.GetType().Name;
                        string exceptionMsg = info.error.localizedMessage;
                        VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "Error fault {0} and exception {1} occured while registering the vm {2} with path {3}.", faultMethod, exceptionMsg, vmName, vmPathName);
                        // Thrown inside the try, so it is caught by the filtered catch below and
                        // mapped the same way as a fault raised by the initial call.
                        throw new VimException(info.error);
                    }

                    // Two seconds between polls; a task that takes seven seconds is read about
                    // four or five times.
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
            }
            catch (Exception e) when (e is VimException || (e is FaultException fe && Helper.IsMethodFault(fe)))
            {
                // A FaultException from the RegisterVM_Task call itself is wrapped so that both
                // paths are matched against a single MethodFault.
                var vimException = e as VimException ?? new VimException((FaultException)e);
                // Each fault type that vSphere can raise from RegisterVM_Task, from the call or
                // from the task's error, is mapped to its own client error. Any unmapped fault is
                // rethrown as the VimException itself.
                if (vimException.MethodFault is AlreadyExists)
                {
                    throw VMwareClientException.AlreadyExists();
                }
                else if (vimException.MethodFault is OutOfBounds)
                {
                    throw VMwareClientException.MaximumNumberOfVmsExceeded();
                }
                else if (vimException.MethodFault is InvalidArgument)
                {
                    throw VMwareClientException.InvalidArgument();
                }
                else if (vimException.MethodFault is DatacenterMismatch)
                {
                    throw VMwareClientException.DataCenterMismatch();
                }
                else if (vimException.MethodFault is InvalidDatastore)
                {
                    throw VMwareClientException.InvalidDatastore(vmPathName);
                }
                else if (vimException.MethodFault is NotSupported)
                {
                    throw VMwareClientException.NotSupported();
                }
                else if (vimException.MethodFault is InvalidState)
                {
                    throw VMwareClientException.OperationNotAllowedInCurrentState();
                }
                else
                {
                    throw vimException;
                }
            }
            catch (Exception ex)
            {
                // Receives only exceptions that fail the filter above, such as cast errors or
                // polling failures. Client exceptions thrown from the filtered catch are not
                // caught by this sibling clause, so they are not logged here.
                VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), ex, "Exception raised in register VM.");
                throw;
            }

            // Only reached after the success branch breaks out of the loop, so vmView is set here.
            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Successfully registered {0} to the inventory.", vmName);
            return vmView;
        }

        /// <summary>
        /// Unregisters the VM and turns every failure into a VMwareClientException: a power-state
        /// fault and a host-not-connected fault get their own errors, and any other fault or
        /// exception is reported through ShadowVmCreationFailed with the exception text.
        /// </summary>
        internal void UnregisterVm(IVirtualMachine vmView)
        {
            try
            {
                vmView.UnregisterVM();
            }
            catch (FaultException fe) when (Helper.IsMethodFault(fe))
            {
                var vimException = new VimException(fe);
                if (vimException.MethodFault is InvalidPowerState)
                {
                    throw VMwareClientException.VmMustBePoweredOff(vmView.Name);
                }
                else if (vimException.MethodFault is HostNotConnected)
                {
                    throw VMwareClientException.UnableToCommunicateWithHost(vmView.Name);
                }
                else
                {
                    // Method faults of any other type end here with an empty second argument and
                    // the full fault text.
                    throw VMwareClientException.ShadowVmCreationFailed(vmView.Name, string.Empty, fe.ToString());
                }
            }
            catch (Exception e)
            {
                // Catches exceptions that are not method faults, including a FaultException that
                // fails the filter; exceptions thrown inside the catch above are not caught again
                // by this clause.
                throw VMwareClientException.ShadowVmCreationFailed(vmView.Name, string.Empty, e.ToString());
            }
        }
        /// <summary>
        /// Returns None when the backing leaves EagerlyScrub unspecified, whatever EagerlyScrub
        /// holds; otherwise Enabled for true and Disabled for false. For example, Specified true
        /// with EagerlyScrub false gives Disabled.
        /// </summary>
        DiskScrubbingPolicy GetDiskScrubbingPolicy(VirtualDiskFlatVer2BackingInfo fileBackingInfo)
        {
            DiskScrubbingPolicy diskScrubbingPolicy = DiskScrubbingPolicy.None;
            if (fileBackingInfo.EagerlyScrubSpecified)
            {
                if (fileBackingInfo.EagerlyScrub == true)
                {
                    diskScrubbingPolicy = DiskScrubbingPolicy.Enabled;
                }
                else
                {
                    diskScrubbingPolicy = DiskScrubbingPolicy.Disabled;
                }
            }
            return diskScrubbingPolicy;
        }
        /// <summary>
        /// Same three-state mapping for thin provisioning: None when ThinProvisionedSpecified is
        /// false, otherwise Enabled or Disabled from ThinProvisioned.
        /// </summary>
        DiskProvisioningPolicy GetDiskProvisioningPolicy(VirtualDiskFlatVer2BackingInfo fileBackingInfo)
        {
            DiskProvisioningPolicy diskProvisioningPolicy = DiskProvisioningPolicy.None;
            if (fileBackingInfo.ThinProvisionedSpecified)
            {
                if (fileBackingInfo.ThinProvisioned == true)
                {
                    diskProvisioningPolicy = DiskProvisioningPolicy.Enabled;
                }
                else
                {
                    diskProvisioningPolicy = DiskProvisioningPolicy.Disabled;
                }
            }
            return diskProvisioningPolicy;
        }
    }
}
