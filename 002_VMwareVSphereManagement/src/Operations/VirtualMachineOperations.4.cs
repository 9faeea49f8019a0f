/*
 * Runs guest operations and maintenance calls against a vSphere virtual machine through the shared
 * `service` proxy and `serviceContent`. The guest calls start, list and terminate processes, read
 * environment variables, and delete, list and create files. The other calls list VM views,
 * snapshot trees and tasks, and rewrite disk UUIDs. Each guest call follows the same path: it
 * reads the `processManager` or `fileManager` property of the `guestOperationsManager` view,
 * unwraps the VM's internal MoRef, rebuilds the credentials as a Vim25Api wire object, then calls
 * the matching service method. Structured results are mapped to interface models through
 * `VMwareAutoMapperProfile.Mapper`, and vSphere method faults are traced with the VM name before a
 * wrapped exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.ExceptionHandling;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.Logger;
using VMware.VSphere.Management.Models;

using IVirtualMachine = VMware.Interfaces.Models.IVirtualMachine;
using InternalManagedObjectReference = Vim25Api.ManagedObjectReference;
using static VMware.VSphere.Management.Logger.VSphereDiagnostics;
using System.ServiceModel;
using static VMware.VSphere.Management.Common.VSphereDictionaryHelper;
using IManagedObjectReference = VMware.Interfaces.Models.IManagedObjectReference;


namespace VMware.VSphere.Management.Operations
{
    public partial class VirtualMachineOperations : Interfaces.Operations.IVirtualMachineOperations
    {
        /// <summary>
        /// Starts a program in a virtual guest, returns processId
        /// </summary>
        /// <param name="vmView">managed object</param>
        /// <param name="guestAuth">guest authentication</param>
        /// <param name="guestProgramSpec">program spec</param>
        public long StartProgramInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, GuestProgramSpec guestProgramSpec)
        {
            try
            {
                // `GetEntityView` returns the whole property set of the guest operations manager,
                // and `First` picks the `processManager` value. If no property has that name,
                // `First` throws `InvalidOperationException`, which is not a `FaultException` and
                // so is not handled by the catch below.
                var guestProcessMgr =
                    VSphereUtilities.GetEntityView(serviceContent.guestOperationsManager, service, serviceContent)
                        .propSet.First(prop => prop.name == "processManager").val;
                // The cast requires the caller's MoRef to be a `VSphereManagedObjectReference`.
                // Any other implementation fails here with `InvalidCastException`, which also
                // passes the fault filter unhandled.
                var vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;

                // The service methods take Vim25Api types, so the three credential fields are
                // copied from the interface model into a new wire object and then passed as its
                // `GuestAuthentication` base type.
                var authentication = new Vim25Api.NamePasswordAuthentication
                {
                    password = guestAuth.password,
                    username = guestAuth.username,
                    interactiveSession = guestAuth.interactiveSession
                };

                // Only `programPath` and `arguments` are copied into the wire spec sent to the
                // guest.
                var guestprogramspec = new Vim25Api.GuestProgramSpec
                {
                    programPath = guestProgramSpec.programPath,
                    arguments = guestProgramSpec.arguments
                };

                // The returned `long` is the guest process id reported by the server. It is the
                // value `ListProcessesInGuest` and `TerminateProcessInGuest` accept as `pid`.
                return service.StartProgramInGuest((InternalManagedObjectReference)guestProcessMgr,
                    vmMor,
                    (Vim25Api.GuestAuthentication)authentication,
                    guestprogramspec);

            }
            catch (System.ServiceModel.FaultException e) when (Helper.IsMethodFault(e))
            {
                // The `Helper.IsMethodFault` filter limits this block to SOAP faults that carry a
                // vSphere method fault. Other exceptions propagate as thrown.
                var vimException = new VimException(e);
                var tracer = Tracer();
                // The trace runs before the throw, so the fault is logged with the VM name even if
                // the caller swallows the exception.
                tracer.TraceException(e, "Failed to create file on the guest VM {0}.", vmView.Name);
                // The new `VimException` is thrown in place of the original `FaultException`,
                // which is only handed to its constructor.
                throw vimException;
            }
        }
         /// <summary>
        /// Deletes a file in a guest OS
        /// </summary>
        public void DeleteFileInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string filePath)
        {
            try
            {
                // File operations use the `fileManager` property of the same guest operations
                // manager, where process operations use `processManager`.
                var guestfileManager =
                    VSphereUtilities.GetEntityView(serviceContent.guestOperationsManager, service, serviceContent)
                        .propSet.First(prop => prop.name == "fileManager").val;
                var vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;
                var authentication = new Vim25Api.NamePasswordAuthentication
                {
                    password = guestAuth.password,
                    username = guestAuth.username,
                    interactiveSession = guestAuth.interactiveSession
                };
                // `filePath` is passed to the guest unchanged, and the call returns nothing.
                // Success is signalled only by the absence of an exception.
                service.DeleteFileInGuest((InternalManagedObjectReference)guestfileManager,
                        vmMor,
                        (Vim25Api.GuestAuthentication)authentication,
                        filePath);
            }
            catch (System.ServiceModel.FaultException e) when (Helper.IsMethodFault(e))
            {
                // The handling matches `StartProgramInGuest`: wrap the fault, trace it with the VM
                // name, then throw the wrapper.
                var vimException = new VimException(e);
                var tracer = Tracer();
                tracer.TraceException(e, "Failed to create file on the guest VM {0}.", vmView.Name);
                throw vimException;

            }


        }

        /// <summary>
        /// Retrieves file information for files located in a guest OS. The files may be located on a virtual disk, floppy image or other types of storage.
        /// </summary>
        public GuestListFileInfo ListFilesInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string filePath,Int32 index, Int32  maxResults, string matchPatten)
        {
            try
            {
                // The file manager is looked up again on every call rather than cached, so each
                // guest file call costs an extra property retrieval.
                var guestfileManager =
                    VSphereUtilities.GetEntityView(serviceContent.guestOperationsManager, service, serviceContent)
                        .propSet.First(prop => prop.name == "fileManager").val;
                var vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;
                var authentication = new Vim25Api.NamePasswordAuthentication
                {
                    password = guestAuth.password,
                    username = guestAuth.username,
                    interactiveSession = guestAuth.interactiveSession
                };
                // `index`, `maxResults` and `matchPatten` go to the server unchanged. Paging and
                // name filtering therefore follow the server's rules, not any logic in this class.
                var ListFilesInGuestResult = service.ListFilesInGuest((InternalManagedObjectReference)guestfileManager,
                        vmMor,
                        (Vim25Api.GuestAuthentication)authentication,
                        filePath,
                        index,
                        maxResults,
                        matchPatten);
                // The wire result is mapped to the interface model `GuestListFileInfo`, so callers
                // never see Vim25Api types.
                return VMwareAutoMapperProfile.Mapper.Map<GuestListFileInfo>(ListFilesInGuestResult);
            }
            catch (System.ServiceModel.FaultException e) when (Helper.IsMethodFault(e))
            {
                var vimException = new VimException(e);
                var tracer = Tracer();
                tracer.TraceException(e, "Failed to create file on the guest VM {0}.", vmView.Name);
                throw vimException;

            }
        }
        /// <summary>
        /// Creates a temporary file in guest
        /// </summary>
        public string CreateTemporaryFileInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string prefix, string suffix, string directoryPath)
        {
            try
            {
                var guestfileManager =
                    VSphereUtilities.GetEntityView(serviceContent.guestOperationsManager, service, serviceContent)
                        .propSet.First(prop => prop.name == "fileManager").val;
                var vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;
                var authentication = new Vim25Api.NamePasswordAuthentication
                {
                    password = guestAuth.password,
                    username = guestAuth.username,
                    interactiveSession = guestAuth.interactiveSession
                };
                // The server picks the file name from `prefix` and `suffix` inside `directoryPath`
                // and returns the guest path of the created file as a string.
                return service.CreateTemporaryFileInGuest((InternalManagedObjectReference)guestfileManager,
                        vmMor,
                        (Vim25Api.GuestAuthentication)authentication,
                        prefix,
                        suffix,
                        directoryPath);
            }
            catch (System.ServiceModel.FaultException e) when (Helper.IsMethodFault(e))
            {
                // A method fault is wrapped, traced with the VM name and rethrown; any other
                // exception leaves this method unchanged.
                var vimException = new VimException(e);
                var tracer = Tracer();
                tracer.TraceException(e, "Failed to create file on the guest VM {0}.", vmView.Name);
                throw vimException;
            }
        }

        /// <summary>
        /// Fetches every `VirtualMachine` entity with only the properties listed in
        /// `VirtualMachineView.VirtualMachineProperties`. Each entity is wrapped in a
        /// `VirtualMachineView` bound to the same `service` and `serviceContent`.
        /// </summary>
        public IList<IVirtualMachine> GetVmViewsByProps()
        {
            var vmViews = VSphereUtilities.GetEntityViews(service, serviceContent, "VirtualMachine", VirtualMachineView.VirtualMachineProperties);
            // `ConvertAll` keeps the order of the fetched entities, and an inventory with no VMs
            // yields an empty list.
            return vmViews.ConvertAll(vm => new VirtualMachineView(service, serviceContent, vm) as IVirtualMachine);
        }



        /// <summary>
        ///  return information about processes running and associated authentication
        /// </summary>
        public ListProcessesInGuestResponse ListProcessesInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, long[] pids)
        {
            try
            {
                // Unlike `StartProgramInGuest`, this asks only for the `processManager` property.
                // The propSet holds at most the one requested property, but `First` is still used
                // to extract its value.
                var guestProcessMgr = VSphereUtilities.GetEntityViewByProperties(serviceContent.guestOperationsManager, new[] { "processManager" }, service, serviceContent)
                .propSet.First(prop => prop.name == "processManager").val;
                var vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;
                // This uses the request-object overload, so the credentials, VM, pid filter and
                // manager reference all travel in one `ListProcessesInGuestRequest`.
                var response = service.ListProcessesInGuest(new Vim25Api.ListProcessesInGuestRequest
                {
                    auth = new Vim25Api.NamePasswordAuthentication
                    {
                        password = guestAuth.password,
                        username = guestAuth.username,
                        interactiveSession = guestAuth.interactiveSession
                    },
                    vm = vmMor,
                    pids = pids,
                    _this = (InternalManagedObjectReference)guestProcessMgr
                });

                // The whole wire response is mapped to `ListProcessesInGuestResponse`, not just
                // its process list.
                return VMwareAutoMapperProfile.Mapper.Map<ListProcessesInGuestResponse>(response);
            }
            catch (System.ServiceModel.FaultException e) when (Helper.IsMethodFault(e))
            {
                // Same wrap, trace and throw as the other guest calls, with a process-listing
                // message.
                var vimException = new VimException(e);
                var tracer = Tracer();
                tracer.TraceException(e, "Failed to list processes in the guest VM {0}.", vmView.Name);
                throw vimException;
            }
        }

        /// <summary>
        ///kills process with given pid
        /// </summary>
        public void TerminateProcessInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, long pid)
        {
            try
            {
                // The manager lookup and the MoRef cast sit inside the try, so their failures
                // reach the general catch at the end of this method.
                var guestProcessMgr = VSphereUtilities.GetEntityViewByProperties(serviceContent.guestOperationsManager, new[] { "processManager" }, service, serviceContent).propSet.First(prop => prop.name == "processManager").val;
                var vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;
                service.TerminateProcessInGuest(
                    (InternalManagedObjectReference)guestProcessMgr, 
                    vmMor, 
                    new Vim25Api.NamePasswordAuthentication
                    {
                        password = guestAuth.password,
                        username = guestAuth.username,
                        interactiveSession = guestAuth.interactiveSession
                    }, pid);
            }
            catch (System.ServiceModel.FaultException ex) when (Helper.IsMethodFault(ex))
            {
                var vimException = new VimException(ex);
                var tracer = Tracer();
                tracer.TraceException(ex, "Failed to terminate process in the guest VM {0}.", vmView.Name);

                // A `GuestProcessNotFound` fault becomes a dedicated exception that carries
                // neither the pid nor the fault message.
                if (vimException.MethodFault is Vim25Api.GuestProcessNotFound)
                {
                    throw VMwareClientException.ProcessNotFoundInGuestVm();
                }
                else
                {
                    // Every other method fault becomes `TerminateProcessInGuestFailed`, carrying
                    // the pid as a string and the fault message from the wrapper.
                    throw VMwareClientException.TerminateProcessInGuestFailed(pid.ToString(), vimException.FaultMessage);
                }
            }
            catch (System.Exception ex)
            {
                // Any non-fault exception, such as a cast error or a missing `processManager`
                // property, also becomes `TerminateProcessInGuestFailed`. Here the message is the
                // exception's full `ToString` text, including its stack trace. Callers therefore
                // get a `VMwareClientException` for every failure inside the try.
                throw VMwareClientException.TerminateProcessInGuestFailed(pid.ToString(), ex.ToString());
            }
        }

        /// <summary>
        /// returns the values of the specified environment variables in the guest
        /// </summary>
        public ReadEnvironmentVariableInGuestResponse ReadEnvironmentVariableInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, String[] envVariables)
        {
            try
            {
                var guestProcessMgr = VSphereUtilities.GetEntityViewByProperties(serviceContent.guestOperationsManager, new[] { "processManager" }, service, serviceContent).propSet.First(prop => prop.name == "processManager").val;
                var vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;

                // The requested variable names go into `names`, and `_this` carries the process
                // manager that runs the read in the guest.
                var response = service.ReadEnvironmentVariableInGuest(new Vim25Api.ReadEnvironmentVariableInGuestRequest
                {
                    auth = new Vim25Api.NamePasswordAuthentication
                    {
                        password = guestAuth.password,
                        username = guestAuth.username,
                        interactiveSession = guestAuth.interactiveSession
                    },
                    vm = vmMor,
                    names = envVariables,
                    _this = (InternalManagedObjectReference)guestProcessMgr
                });

                return VMwareAutoMapperProfile.Mapper.Map<ReadEnvironmentVariableInGuestResponse>(response);
            }
            catch (System.ServiceModel.FaultException e) when (Helper.IsMethodFault(e))
            {
                // The `VimException` thrown from this block is not caught by the general catch
                // that follows, because sibling catch clauses do not handle each other's throws.
                var vimException = new VimException(e);
                var tracer = Tracer();
                tracer.TraceException(e, "Failed to get environmental variables in the guest VM {0}.", vmView.Name);
                throw vimException;
            }
            catch (System.Exception e)
            {
                // Non-fault exceptions are traced with the VM name and then rethrown with
                // `throw;`, which keeps their type and original stack trace.
                var tracer = Tracer();
                tracer.TraceException(e, "Exception raised in getting environment variables for guest VM {0}.", vmView.Name);
                throw;
            }
        }

        /// <summary>
        /// Returns the entire list of snapshot trees for a virtual machine
        /// </summary>
        public List<VirtualMachineSnapshotTree> EnumerateSnapshots(IVirtualMachine vmView)
        {
            // Starts with an empty list, so a VM whose `Snapshot` property is null returns an
            // empty result rather than null.
            List<VirtualMachineSnapshotTree> snapshots = new List<VirtualMachineSnapshotTree>();
            if (vmView.Snapshot != null)
            {
                // `EnumerateSnapshotsInternal` is given the root snapshot list and builds the
                // returned list from it.
                snapshots = EnumerateSnapshotsInternal(vmView.Snapshot.RootSnapshotList, "");
            }
            return snapshots;
        }


        /// <summary>
        /// Gets enumeration of tasks matching specified tasks states in reverse creation order
        /// </summary>
        /// <param name="taskStates">Task states to filter on (e.g. [Error, Running])</param>
        /// <returns>List of matching tasks</returns>
        public List<TaskInfo> EnumerateTasks(
            IVirtualMachine vmView,
            List<TaskInfoState> taskStates)
        {
            // Convert input param type
            InternalManagedObjectReference vmMor = ((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef;

            // Get enumeration of all tasks satisfying input criteria - return matches in the reverse order of creation
            return VSphereUtilities.EnumerateTasks(service, serviceContent, vmMor, taskStates, false)
                .ConvertAll(task => VMwareAutoMapperProfile.Mapper.Map<TaskInfo>(task));
        }

        /// <summary>
        /// Each key in `diskUuidMap` is a UUID used to locate an existing disk on the VM, and the
        /// matching value is the new UUID to write to that disk's backing file.
        /// </summary>
        public void UpdateDiskUuids(IVirtualMachine vmView, Dictionary<string, string> diskUuidMap)
        {
            // The power-state check uses the view's cached summary. Any state other than
            // `poweredOff`, including suspended, is rejected before any disk is touched.
            if (vmView.Summary.Runtime.PowerState != VirtualMachinePowerState.poweredOff)
            {
                var tracer = Tracer();
                tracer.TraceInformation("Virtual machine {0} is not in powered off state.", vmView.Name);
                throw VMwareClientException.VmMustBePoweredOff(vmView.Name);
            }

            // Get info required to call API
            var virtualDiskMgr = serviceContent.virtualDiskManager;
            // The datacenter reference is resolved once and reused for every disk, because
            // `SetVirtualDiskUuid` takes the backing file path together with its datacenter.
            var dataCenterView = dataCenterOpts.GetDatacenterFromVmView(vmView);
            var datacenterMor = ((VSphereManagedObjectReference)dataCenterView.MoRef).InternalMoRef;

            try
            {
                // We iterate through all therefore can we execute none async operation
                foreach (var diskInfo in diskUuidMap)
                {
                    // `FindDiskUsingUuid` locates the device, and its backing must be file-based
                    // to supply `FileName`. A device with any other backing type fails the cast
                    // with `InvalidCastException`, which the fault filter does not handle.
                    var filePath = ((VirtualDeviceFileBackingInfo)FindDiskUsingUuid(vmView, diskInfo.Key).Backing).FileName;
                    var diskUuid = FormatDiskUuid(diskInfo.Value);
                    // The disks are updated one at a time in dictionary enumeration order. For
                    // example, with two entries, if the second call faults, the first disk already
                    // has its new UUID, and `Reload` and `UpdateVmView` are skipped.
                    service.SetVirtualDiskUuid(virtualDiskMgr, filePath, datacenterMor, diskUuid);
                }

                // Update the VM View to reflect the change
                service.Reload(((VSphereManagedObjectReference)vmView.MoRef).InternalMoRef);
                // This step runs only after every entry was written without a fault. An empty map
                // skips the loop and still performs the reload and the view update.
                UpdateVmView(vmView);
            }
            catch (System.ServiceModel.FaultException e) when (Helper.IsMethodFault(e))
            {
                // Faults from the writes, the reload or the view update are wrapped, traced with
                // the VM name and rethrown as `VimException`.
                var vimException = new VimException(e);
                var tracer = Tracer();
                tracer.TraceException(e, "Failed to update the disk uuids of VM {0}.", vmView.Name);
                throw vimException;
            }
        }
    }
}
