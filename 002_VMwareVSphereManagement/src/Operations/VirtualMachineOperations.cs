/*
 * Finds, builds and reconfigures vSphere virtual machines through the Vim25 API. It can look up a
 * VM by its instance UUID, build add-specs for SCSI and SATA controllers, and remove placeholder
 * "DummyDisk_" disks. RemoveDummyDisk runs GetDummyDiskInfo, then DeleteDummyDisk, then the list
 * overload of ReconfigureVm, then the spec overload. The spec overload submits the reconfigure
 * task, polls it every two seconds and turns vSphere faults into client exceptions. Every view and
 * task-info lookup uses the service and service content passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Models;
using VMware.Interfaces.Operations;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.Models;
using System.Linq;
using VMware.VSphere.Management.Logger;
using Newtonsoft.Json;

namespace VMware.VSphere.Management.Operations
{
    public partial class VirtualMachineOperations : IVirtualMachineOperations
    {
        /// <summary>
        /// Retrieval root passed with the service to every VSphereUtilities lookup and every
        /// VirtualMachineView built here.
        /// </summary>
        private Vim25Api.ServiceContent serviceContent;
        /// <summary>
        /// SOAP port that all view and task-info queries in this class go through.
        /// </summary>
        private Vim25Api.VimPortType service;

        private IDatacenterOperations dataCenterOpts;
        private IDatastoreOperations datastoreOpts;

        /// <summary>
        /// Stores the references as given, with no null checks, so a null argument only fails when
        /// a method first uses it.
        /// </summary>
        public VirtualMachineOperations(Vim25Api.VimPortType service, Vim25Api.ServiceContent serviceContent, IDatacenterOperations datacenterOpts, IDatastoreOperations datastoreOpts)
        {
            this.service = service;
            this.serviceContent = serviceContent;

            this.dataCenterOpts = datacenterOpts;
            this.datastoreOpts = datastoreOpts;
        }

        /// <summary>
        /// Returns only those VirtualDisk devices whose backing file name contains a "DummyDisk_"
        /// name built from the disk's own controller and unit position. Every other device and disk
        /// is skipped.
        /// </summary>
        public List<VirtualDisk> GetDummyDiskInfo(IVirtualMachine mtView)
        {
            var dummyDisks = new List<VirtualDisk>();
            foreach (VirtualDevice device in mtView.Config.Hardware.Device)
            {
                if (device is VirtualDisk)
                {
                    // The direct cast throws if a disk's backing is not file-based.
                    var diskBacking = (VirtualDeviceFileBackingInfo)device.Backing;
                    var deviceKey = device.Key;
                    var filename = diskBacking.FileName;
                    var suffixToCompare = "DummyDisk_";
                    // Example for keys in the first range: key 2017 on controller 1001 gives
                    // controller 1 and unit 17 % 16 = 1, so the expected name is
                    // "DummyDisk_11.vmdk".
                    if (deviceKey >= 2000 && deviceKey <= 2100)
                    {
                        // ControllerKey.Value throws if the disk has no controller key.
                        var controllerKey = device.ControllerKey.Value - 1000;
                        var unitNumber = (deviceKey - 2000) % 16;
                        suffixToCompare = suffixToCompare + controllerKey.ToString() + unitNumber.ToString() + ".vmdk";
                    }
                    else if (deviceKey >= 16000 && deviceKey <= 16120)
                    {
                        // Example for keys in the second range: key 16031 on controller 15000
                        // gives 15000 - 15000 + 4 = 4 and unit 31 % 30 = 1, so the expected name
                        // is "DummyDisk_41.vmdk".
                        var controllerKey = device.ControllerKey.Value - 15000 + 4;
                        var unitNumber = (deviceKey - 16000) % 30;
                        suffixToCompare = suffixToCompare + controllerKey.ToString() + unitNumber.ToString() + ".vmdk";
                    }

                    // A key outside both ranges leaves the suffix as plain "DummyDisk_", so any
                    // disk whose file name contains that text matches; the comparison ignores
                    // case.
                    if (filename.Contains(suffixToCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        dummyDisks.Add((VirtualDisk)device);
                    }
                }
            }

            return dummyDisks;
        }

        /// <summary>
        /// Builds one remove spec per disk and sends them all in a single reconfigure. An empty
        /// list still sends a reconfigure with no device changes, which RemoveDummyDisk avoids by
        /// checking first.
        /// </summary>
        public void DeleteDummyDisk(IVirtualMachine mtView, List<VirtualDisk> staleDummyDisks)
        {
            var deviceConfigSpecs = new List<VirtualDeviceConfigSpec>();

            foreach (VirtualDisk stalledDummyDisk in staleDummyDisks)
            {
                var diskSpec = new VirtualDeviceConfigSpec();
                diskSpec.Operation = VirtualDeviceConfigSpecOperation.remove;

                diskSpec.Device = stalledDummyDisk;
                // Destroy also deletes each disk's backing file, not just detaching the device.
                diskSpec.FileOperation = VirtualDeviceConfigSpecFileOperation.destroy;
                deviceConfigSpecs.Add(diskSpec);
            }

            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Deleting all the dummy disks from {0}.", mtView.Name);

            ReconfigureVm(mtView, deviceConfigSpecs);
        }

        /// <summary>
        /// Fetches only config.instanceUuid for every VM and keeps exact, case-sensitive matches.
        /// It then fetches the full property set for the single match. Zero matches and several
        /// matches raise different client exceptions.
        /// </summary>
        public IVirtualMachine GetVmViewByInstanceUuid(string instanceUuid)
        {
            IVirtualMachine vmView = null;
            try
            {
                // If propSet is null the whole chain yields null and the VM never matches. If the
                // property is absent, First throws, and the general catch below turns that into
                // VirtualMachineNotFound.
                var vmObjContents = VSphereUtilities.GetEntityViews(service, serviceContent, Vim25Api.ManagedObjectReferenceTypes.VirtualMachine.ToString(), new[] { "config.instanceUuid" }).Where(vm => (string)vm.propSet?.First(prop => prop?.name == "config.instanceUuid").val == instanceUuid).ToList();
                if (vmObjContents == null || vmObjContents.Count == 0)
                {
                    throw VMwareClientException.VirtualMachineNotFound(instanceUuid);
                }
                else if (vmObjContents.Count > 1)
                {
                    throw VMwareClientException.MultipleVirtualMachinesFound(instanceUuid);
                }
                else
                {
                    var vmObjContent = VSphereUtilities.GetEntityViewByProperties(vmObjContents.First().obj, VirtualMachineView.VirtualMachineProperties, service, serviceContent);

                    vmView = new VirtualMachineView(service, serviceContent, vmObjContent);
                }
            }
            catch (FaultException faultException) when (Helper.IsMethodFault(faultException))
            {
                throw VMwareClientException.VirtualMachineNotFound(Helper.GetFaultMessage(faultException));
            }
            catch (Exception exception)
            {
                // Rethrowing here keeps the not-found and multiple-match exceptions from the try
                // block from being rewrapped as a generic not-found.
                if (exception is VMwareClientException)
                {
                    throw;
                }

                throw VMwareClientException.VirtualMachineNotFound(exception.ToString());
            }

            return vmView;
        }

        /// <summary>
        /// Maps the controller type name to the matching controller class and wraps it in an add
        /// spec. Unknown names fail the assertion and then throw, so no spec is returned for them.
        /// </summary>
        public VirtualDeviceConfigSpec NewSCSIControllerSpec(int busNumber, VirtualSCSISharing sharing, string controllerType, int controllerKey)
        {
            VSphereDiagnostics.TraceInformation(
                VSphereDiagnostics.Tracer(),
                "Creating a new scsi controller for bus number {0}, controllerType = {1} in {2} basis.",
                busNumber,
                controllerType,
                sharing.ToString());
            // The controller is connected now and at power-on, and the guest may not disconnect
            // it.
            var connectInfo = new VirtualDeviceConnectInfo
            {
                AllowGuestControl = false,
                Connected = true,
                StartConnected = true,
            };

            VirtualSCSIController scsiControllerSpec;

            switch (controllerType)
            {
                case "VirtualLsiLogicSASController":
                    {
                        scsiControllerSpec = new VirtualLsiLogicSASController();
                        break;
                    }

                case "VirtualLsiLogicController":
                    {
                        scsiControllerSpec = new VirtualLsiLogicController();
                        break;
                    }

                case "VirtualBusLogicController":
                    {
                        scsiControllerSpec = new VirtualBusLogicController();
                        break;
                    }

                case "ParaVirtualSCSIController":
                    {
                        scsiControllerSpec = new ParaVirtualSCSIController();
                        break;
                    }

                case "VirtualSCSIController":
                    {
                        // This is generic controller including the above controller types. 
                        scsiControllerSpec = new VirtualSCSIController();
                        break;
                    }
                // The assertion records the bad type name, and the throw makes the method fail
                // whatever the assertion does.
                default:
                    {
                        VSphereDiagnostics.Assert(VSphereDiagnostics.Tracer(), false, "Unexpected controller type {0}. Fix this.", controllerType);
                        throw VMwareClientException.UnexpectedScsiControllerType(controllerType);
                    }
            }

            // controllerKey becomes this new device's key, which disks added in the same
            // reconfigure can refer to.
            scsiControllerSpec.Key = controllerKey;
            scsiControllerSpec.BusNumber = busNumber;
            scsiControllerSpec.Connectable = connectInfo;

            // Every controller built here gets the parent controller key 100.
            scsiControllerSpec.ControllerKey = 100;
            scsiControllerSpec.SharedBus = sharing;

            // The spec has no effect until it is passed to ReconfigureVm.
            return new VirtualDeviceConfigSpec { Device = scsiControllerSpec, Operation = VirtualDeviceConfigSpecOperation.add };
        }

        /// <summary>
        /// Works like NewSCSIControllerSpec but accepts only the two SATA type names and sets no
        /// bus-sharing mode.
        /// </summary>
        public VirtualDeviceConfigSpec NewSATAControllerSpec(int busNumber, string controllerType, int controllerKey)
        {
            VSphereDiagnostics.TraceInformation(
                VSphereDiagnostics.Tracer(),
                "Creating a new sata controller for bus number {0}, controllerType = {1}.",
                busNumber,
                controllerType);

            var connectInfo = new VirtualDeviceConnectInfo
            {
                AllowGuestControl = false,
                Connected = true,
                StartConnected = true,
            };

            // create controller and set adapter based on type
            VirtualSATAController sataControllerSpec;

            switch (controllerType)
            {
                case "VirtualAHCIController":
                    {
                        sataControllerSpec = new VirtualAHCIController();
                        break;
                    }

                case "VirtualSATAController":
                    {
                        sataControllerSpec = new VirtualSATAController();
                        break;
                    }


                default:
                    {
                        VSphereDiagnostics.Assert(VSphereDiagnostics.Tracer(), false, "Unexpected controller type {0}. Fix this.", controllerType);
                        throw VMwareClientException.UnexpectedSataControllerType(controllerType);
                    }
            }

            sataControllerSpec.Key = controllerKey;
            sataControllerSpec.BusNumber = busNumber;
            sataControllerSpec.Connectable = connectInfo;

            sataControllerSpec.ControllerKey = 100;

            return new VirtualDeviceConfigSpec { Device = sataControllerSpec, Operation = VirtualDeviceConfigSpecOperation.add };
        }

        /// <summary>
        /// The outer loop submits the task, and the inner loop polls it every two seconds. retry is
        /// cleared right after each submission, so only the TaskInProgress branch and the
        /// SystemError/DatabaseError branch cause a resubmission. Every other fault throws.
        /// </summary>
        public void ReconfigureVm(IVirtualMachine vmView, VirtualMachineConfigSpec configSpec)
        {
            var retry = true;
            // Limits resubmissions after SystemError or DatabaseError. Starting at 3, the fourth
            // such failure throws, so the task is submitted at most four times for those faults.
            var retryCount = 3;
            while (retry)
            {
                try
                {
                    // The cast assumes the view returns a VSphereManagedObjectReference; its
                    // InternalMoRef is what the task-info lookup needs.
                    var taskMoRef = ((VSphereManagedObjectReference)vmView.ReconfigVM_Task(configSpec)).InternalMoRef;

                    retry = false;
                    while (true)
                    {
                        var isTaskInfo = VSphereUtilities.TryGetTaskInfo(taskMoRef, service, serviceContent, out var taskInfo);

                        if (!isTaskInfo)
                        {
                            // any task other than disk extend/shrink does not have a task info, hence there is no error/state info from taskInfo object
                            // in such scenarios we will need to assume that the task is completed at this point
                            VSphereDiagnostics.TraceWarning(
                                VSphereDiagnostics.Tracer(),
                                "Could not fetch task info while reconfiguring VM {0}. Assuming success.",
                                vmView.Name);
                            break;
                        }

                        // While the task runs, the VM view is fetched again on each poll. A
                        // pending VM question ends the wait with NotSupported and leaves the
                        // question unanswered.
                        if (taskInfo.state == Vim25Api.TaskInfoState.running)
                        {
                            // Get updated VM view.
                            var updatedVmView = VSphereUtilities.GetEntityViewByProperties(taskInfo.entity, VirtualMachineView.VirtualMachineProperties, service, serviceContent);

                            var updatedview = new VirtualMachineView(service, serviceContent, updatedVmView);

                            if (updatedview.Summary.Runtime.Question != null)
                            {
                                VSphereDiagnostics.TraceInformation(
                                   VSphereDiagnostics.Tracer(),
                                   "Question {0} raised during Reconfigure VM: {1}.",
                                   updatedview.Summary.Runtime.Question.Text,
                                   vmView.Name);
                                throw VMwareClientException.NotSupported();
                            }
                        }
                        else if (taskInfo.state == Vim25Api.TaskInfoState.success)
                        {
                            VSphereDiagnostics.TraceInformation(
                                VSphereDiagnostics.Tracer(), "Reconfigure of Virtual machine {0} is completed.", vmView.Name);
                            break;
                        }
                        else if (taskInfo.state == Vim25Api.TaskInfoState.error)
                        {
                            // Both the fault's type name and the full config spec, serialized as
                            // JSON, are logged before the fault type picks the exception.
                            var errorMessage = taskInfo.error.localizedMessage;
                            var errorFault = taskInfo.error.fault;
                            var fault = errorFault.GetType().Name;
                            VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(), "Error fault {0} and exception {1} occured while reconfiguring the vm {2}.", fault, errorMessage, vmView.Name);

                            VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "Hit an exception while reconfiguring vm: {0} ({1}) with config: {2}", vmView.Name, vmView.MoRef.Value, JsonConvert.SerializeObject(configSpec));

                            // This retry does not decrement retryCount, so a VM that keeps
                            // reporting another task in progress is resubmitted every two seconds
                            // with no limit.
                            if (errorFault is Vim25Api.TaskInProgress)
                            {
                                VSphereDiagnostics.TraceError(
                                  VSphereDiagnostics.Tracer(),
                                  "Waiting for 2 secs as another task '{0}' is in progress on vm {1}.",
                                  fault,
                                  vmView.Name);

                                retry = true;
                                Thread.Sleep(TimeSpan.FromSeconds(2));
                                // The break leaves the polling loop; because retry is true, the
                                // outer loop submits the same spec again.
                                break;
                            }
                            else if (errorFault is Vim25Api.FileAlreadyExists)
                            {
                                // The dynamic access reads the fault's file property at run time
                                // to name the existing file.
                                throw VMwareClientException.FileAlreadyExists((string)((dynamic)errorFault).file);
                            }

                            else if (errorFault is Vim25Api.HostCommunication)
                            {
                                throw VMwareClientException.HostCommunicationFailed();
                            }

                            // Rate controll setting during hot mode lands up in this situation.
                            else if (errorFault is Vim25Api.DeviceHotPlugNotSupported)
                            {
                                throw VMwareClientException.DeviceCannotBeHotAdded();
                            }

                            // This situation arises with ISO file does not exist in datastore.
                            else if (errorFault is Vim25Api.GenericVmConfigFault)
                            {
                                // The message text separates a failed hot-add from a disk or file
                                // that cannot be reached, since both arrive as
                                // GenericVmConfigFault.
                                if (errorMessage.Contains("hot-added", StringComparison.OrdinalIgnoreCase))
                                {
                                    throw VMwareClientException.DeviceCannotBeHotAdded();
                                }
                                else
                                {
                                    throw VMwareClientException.CannotAccessVmDisk(errorMessage);
                                }
                            }

                            else if (errorFault is Vim25Api.InvalidDeviceBacking)
                            {
                                throw VMwareClientException.InvalidDeviceBacking(vmView.Name, errorMessage);
                            }

                            // System error do not have the error message which makes it difficult to determine the problem
                            else if (errorFault is Vim25Api.SystemError || errorFault is Vim25Api.DatabaseError)
                            {
                                // Example: with retryCount at 3, three such faults each sleep two
                                // seconds and lower it to 0; a fourth throws VimException.
                                if (retryCount != 0)
                                {
                                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Retrying the task. Retry Count : {0}", retryCount);
                                    retry = true;

                                    Thread.Sleep(TimeSpan.FromSeconds(2));
                                    retryCount = retryCount - 1;
                                    break;
                                }
                                else
                                {
                                    throw VMwareClientException.VimException(errorMessage);
                                }
                            }

                            // Generic exception
                            else
                            {
                                throw VMwareClientException.VimException(errorMessage);
                            }
                        }

                        // States other than running, success and error, such as queued, fall
                        // through here and are polled again.
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                    }
                }
                catch (FaultException ex) when (Helper.IsMethodFault(ex))
                {
                    VSphereDiagnostics.TraceException(
                                   VSphereDiagnostics.Tracer(),
                                   ex,
                                   "Hit an exception while reconfiguring vm: {0} ({1}) with config: {2}",
                                   vmView.Name,
                                   vmView.MoRef.Value,
                                   JsonConvert.SerializeObject(configSpec));


                    var vimException = new VimException(ex);
                    if (vimException.MethodFault is Vim25Api.NoPermission)
                    {
                        throw VMwareClientException.InSufficientPermissions(vmView.MoRef.Type, vmView.Name);
                    }
                    else
                    {
                        throw vimException;
                    }
                }
                catch (Exception ex)
                {
                    VSphereDiagnostics.TraceException(
                                   VSphereDiagnostics.Tracer(),
                                   ex,
                                   "Hit an exception while reconfiguring vm: {0} ({1}) with config: {2}",
                                   vmView.Name,
                                   vmView.MoRef.Value,
                                   JsonConvert.SerializeObject(configSpec));
                    throw;
                }
            }

            return;
        }

        /// <summary>
        /// Puts all device changes into one config spec, leaving its other settings unset, so they
        /// are applied as a single reconfigure task.
        /// </summary>
        public void ReconfigureVm(IVirtualMachine vmView, List<VirtualDeviceConfigSpec> configSpecs)
        {
            var config = new VirtualMachineConfigSpec();
            config.DeviceChange = configSpecs.ToArray();

            ReconfigureVm(vmView, config);
        }

        /// <summary>
        /// Reconfigures only when at least one placeholder disk is found, and logs success whether
        /// or not any were removed.
        /// </summary>
        public void RemoveDummyDisk(IVirtualMachine mtView)
        {
            var vmName = mtView.Name;
            var staleDummyDisks = GetDummyDiskInfo(mtView);

            if (staleDummyDisks.Any())
            {
                DeleteDummyDisk(mtView, staleDummyDisks);
            }

            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Successfully removed dummy disk from {0}.", mtView.Name);
        }

        /// <summary>
        /// Refreshes the view with the same property list used when this class builds views, so the
        /// refreshed data has the same fields.
        /// </summary>
        public void UpdateVmView(IVirtualMachine vmView)
        {
            vmView.UpdateViewData(VirtualMachineView.VirtualMachineProperties);
        }
    }
}
