/*
 * Manages virtual machines through the vSphere API: it powers them on and off, upgrades their
 * hardware version, builds CD-ROM device specs, sets an extra-config option and adds SCSI
 * controllers. PowerOn and UpgradeVm start a server task and poll its TaskInfo every two seconds
 * until it reaches success or error. If a poll fails, they treat the task as having succeeded.
 * SOAP method faults and other failures are turned into VMwareClientException. Hardware and option
 * changes are built as config specs and applied through ReconfigureVm. All calls go through the
 * shared service and serviceContent fields.
 */
#pragma warning disable
using System;
using System.Linq;
using System.Threading;
using AutoMapper;
using System.Collections.Generic;
using System.ServiceModel;
using VMware.Interfaces.Contracts.Generated;
using VMware.VSphere.Management.Logger;
using VMware.VSphere.Management.Common;
using ModelType = VMware.Interfaces.Models;
using VMwareOperations = VMware.Interfaces.Operations;
using VMwareExceptionHandling = VMware.Interfaces.ExceptionHandling;
using VSphereManagedEntityModels = VMware.VSphere.Management.Models;
using VMware.VSphere.Management.Models;

namespace VMware.VSphere.Management.Operations
{
    /// <summary>
    /// Contains the implementation for the operations related to Virtual Machines for VSphere connector
    /// </summary>
    public partial class VirtualMachineOperations : VMwareOperations.IVirtualMachineOperations
    {
        /// <summary>
        /// This method powers on a VM.
        /// </summary>
        /// <param name="vmView">Target VM view.</param>
        public void PowerOn(ModelType.IVirtualMachine vmView)
        {
            // A VM that is already powered on returns at once, with no host lookup and no task
            // started.
            if (vmView.Summary.Runtime.PowerState == VirtualMachinePowerState.poweredOn)
            {
                VSphereDiagnostics.TraceInformation("Virtual machine {0} is already in powered on state.", vmView.Name);
                return;
            }

            // The host reference is mapped back to a raw Vim25Api reference so its name can be
            // read for log messages. This lookup sits outside the try block, so a failure here is
            // not wrapped into a CannotPowerOnVm exception.
            Vim25Api.ManagedObjectReference hostMoRef = VMwareReverseMapperProfile.Mapper
                .Map<Vim25Api.ManagedObjectReference>(vmView.Summary.Runtime.Host);
            string hostName = (string)(VSphereUtilities.GetEntityViewByProperties(hostMoRef, new string[] { "name" }, service, serviceContent)
                .propSet.First(prop => prop.name == "name") as Vim25Api.DynamicProperty).val;

            try
            {
                // The VM's current host is passed to the power-on task. The returned reference is
                // cast to the connector's wrapper type to reach the raw task reference that
                // polling needs.
                Vim25Api.ManagedObjectReference taskMoRef = (vmView.PowerOnVM_Task(new VSphereManagedEntityModels.VSphereManagedObjectReference(hostMoRef))
                    as VSphereManagedEntityModels.VSphereManagedObjectReference).InternalMoRef;

                // continueLoop is never set to false, so the loop ends only through break,
                // continue or a thrown exception. There is no overall timeout.
                bool continueLoop = true;
                while (continueLoop)
                {
                    Vim25Api.TaskInfo taskInfo;
                    // If the task info cannot be read, the method traces a warning and returns
                    // normally, as though the VM powered on.
                    if (!VSphereUtilities.TryGetTaskInfo(taskMoRef, service, serviceContent, out taskInfo))
                    {
                        VSphereDiagnostics.TraceWarning(
                            "Could not fetch task info while powering on VM {0} on host {1}. Assuming success.",
                            vmView.Name, hostName);
                        break;
                    }

                    // While the task is running, the VM is re-read with the full
                    // VirtualMachineView property set to see whether it is waiting on a question.
                    // A pending question blocks the power-on task until it is answered.
                    if (taskInfo.state == Vim25Api.TaskInfoState.running)
                    {
                        Vim25Api.ObjectContent vmViewAfterApply = VSphereUtilities.GetEntityViewByProperties(
                            taskInfo.entity,
                            VirtualMachineView.VirtualMachineProperties,
                            service,
                            serviceContent);
                        ModelType.IVirtualMachine vmViewObject = new VirtualMachineView(service,
                            serviceContent, vmViewAfterApply);

                        if (vmViewObject.Summary.Runtime.Question != null)
                        {
                            VSphereDiagnostics.TraceInformation(
                                "Question {0} raised during Reconfigure VM: {1}.",
                                vmViewObject.Summary.Runtime.Question.Text,
                                vmView.Name);

                            // Acknowledge the question if any
                            AnswerQuestion(vmViewObject);
                            // Skips the two-second sleep, so the task state is polled again right
                            // after the question is answered.
                            continue;
                        }
                    }

                    if (taskInfo.state == Vim25Api.TaskInfoState.success)
                    {
                        VSphereDiagnostics.TraceInformation("Virtual machine {0} under host {1} is powered on.",
                            vmView.Name, hostName);
                        break;
                    }

                    if (taskInfo.state == Vim25Api.TaskInfoState.error)
                    {
                        string exceptionMessage = taskInfo.error.localizedMessage;
                        // The runtime type name of the fault, such as FileNotFound, is used only
                        // in the error trace.
                        string errorFault = taskInfo.error.fault.GetType().Name;

                        VSphereDiagnostics.TraceError("Error fault {0} and exception {1} occured while reconfiguring the vm {2}.", errorFault, exceptionMessage, vmView.Name);

                        // A FileNotFound fault gets its own exception; every other task error
                        // becomes the general PowerOnFailedOnVm.
                        if (taskInfo.error.fault is Vim25Api.FileNotFound)
                        {
                            throw VMwareExceptionHandling.VMwareClientException.PowerOnFailedOnVmDueToFileNotFound
                                (vmView.Name, exceptionMessage);
                        }
                        throw VMwareExceptionHandling.VMwareClientException.PowerOnFailedOnVm
                            (vmView.Name, exceptionMessage);
                    }

                    // The queued state, and a running state with no question, fall through to this
                    // sleep before the next poll.
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
            }
            catch (FaultException ex) when (Helper.IsMethodFault(ex))
            {
                // Handles SOAP method faults raised when the task is started or polled.
                // NotSupported is reported as a template VM, InvalidPowerState and InvalidState
                // get specific exceptions, and any other fault carries its message.
                VimException fault = new VimException(ex);

                if (fault.MethodFault is Vim25Api.NotSupported)
                {
                    throw VMwareExceptionHandling.VMwareClientException.CannotPowerOnVmMarkedAsTemplate(vmView.Name);
                }
                else if (fault.MethodFault is Vim25Api.InvalidPowerState)
                {
                    throw VMwareExceptionHandling.VMwareClientException.CannotPowerOnVmInvalidPowerState(vmView.Name);
                }
                else if (fault.MethodFault is Vim25Api.InvalidState)
                {
                    throw VMwareExceptionHandling.VMwareClientException.CannotPowerOnVmInCurrentState(vmView.Name);
                }
                throw VMwareExceptionHandling.VMwareClientException.CannotPowerOnVm(vmView.Name, fault.FaultMessage);
            }
            catch (Exception ex)
            {
                // VMwareClientException instances thrown inside the try block, such as from the
                // task error branch, are rethrown unchanged so they are not wrapped a second time.
                if (ex is VMwareExceptionHandling.VMwareClientException)
                    throw;
                throw VMwareExceptionHandling.VMwareClientException.CannotPowerOnVm(vmView.Name, ex.ToString());
            }
        }

        /// <summary>
        /// This method powers off a VM.
        /// </summary>
        /// <param name="vmView">Target VM view.</param>
        /// <param name="expiryTime">Expiry time to wait for VM to power off.</param>
        /// <param name="force">Defines whether to force the poer off</param>
        public void PowerOff(ModelType.IVirtualMachine vmView, TimeSpan expiryTime,  bool force = false)
        {
            // Getting host name for logging purpose
            Vim25Api.ManagedObjectReference hostMoRef = VMwareReverseMapperProfile.Mapper
                .Map<Vim25Api.ManagedObjectReference>(vmView.Summary.Runtime.Host);
            // The host name is read only for logging by ShutdownGuest and PowerOffVm. A failure in
            // this lookup propagates before any power-off is attempted.
            string hostName = (string)(VSphereUtilities.GetEntityViewByProperties(
                hostMoRef, new string[] { "name" }, service, serviceContent).propSet.First(
                prop => prop.name == "name") as Vim25Api.DynamicProperty).val;

            
            // Guest shutdown needs running tools, and force skips it. When there is no guest info
            // at all, the null check fails and the VM is hard powered off.
            if (!force && vmView.Summary.Guest?.ToolsStatus == VirtualMachineToolsStatus.toolsOk)
            {
                // If the tools on the VM are in running state, shutdown the guest otherwise directly power off the VM
                ShutdownGuest(vmView, hostName, expiryTime);
            }
            else
            {
                // Hard power-off path, taken when force is true or when tools are not reported as
                // toolsOk. The same expiryTime is passed on.
                PowerOffVm(vmView, hostName, expiryTime);
            }
        }

        /// <summary>
        /// Upgrade VM hardware version to the latest supported by the host.
        /// </summary>
        /// <param name="vmView">VM object representation</param>
        public void UpgradeVm(ModelType.IVirtualMachine vmView)
        {
            try
            {
                VSphereDiagnostics.TraceInformation("Upgrading VM hardware of machine {0}.", vmView.Name);
                // The version argument is null, which the vSphere API treats as a request to
                // upgrade to the newest hardware version the host supports.
                Vim25Api.ManagedObjectReference taskMoRef = this.service.UpgradeVM_Task(
                    (vmView.MoRef as VSphereManagedObjectReference).InternalMoRef, null);

                bool continueLoop = true;
                while (continueLoop)
                {
                    Vim25Api.TaskInfo taskInfo;
                    // As in PowerOn, a failed task-info read is logged and the method returns as
                    // though the upgrade succeeded.
                    if (!VSphereUtilities.TryGetTaskInfo(taskMoRef, service, serviceContent, out taskInfo))
                    {
                        VSphereDiagnostics.TraceWarning(
                            "Could not fetch task info while upgrading VM {0}. Assuming success.",
                            vmView.Name);

                        break;
                    } 
                    // Unlike PowerOn, the running state gets no question handling; every non-final
                    // state simply waits for the next poll.
                    if (taskInfo.state == Vim25Api.TaskInfoState.success)
                    {
                        VSphereDiagnostics.TraceInformation(
                            "Upgrading VM hardware for virtual machine {0} succeeded.", vmView.Name);
                        break;
                    }
                    if (taskInfo.state == Vim25Api.TaskInfoState.error)
                    {
                        string exceptionMessage = taskInfo.error.localizedMessage;
                        object methodFault = taskInfo.error.fault;
                        string faultType = methodFault.GetType().Name;

                        // We need to do a typecast from Vim25Api.MethodFault (base class) to Vim25Api.AlreadyUpgraded
                        // If the VM is already upgraded. If the method fault is a base class of the type Vim25Api.MethodFaultFault
                        // and return the datatype as such. The below code does the job of typecasting the method fault type.
                        Vim25Api.MethodFault vimMethodFault = taskInfo.error.fault as Vim25Api.MethodFault;
                        // An AlreadyUpgraded fault counts as success. The loop ends without
                        // throwing, so upgrading twice does no harm.
                        if (vimMethodFault is Vim25Api.AlreadyUpgraded)
                        {
                            VSphereDiagnostics.TraceInformation("The VM " + vmView.Name + " is already upgraded.");
                            break;
                        }

                        throw VMwareExceptionHandling.VMwareClientException.FailedToUpgradeVm(
                            vmView.Name, exceptionMessage);
                    }

                    // Poll interval between task-state reads.
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }

            }
            catch (FaultException ex) when (Helper.IsMethodFault(ex))
            {
                // Only the type name of the SOAP method fault is passed on, not its message.
                throw VMwareExceptionHandling.VMwareClientException.FailedToUpgradeVm(
                    vmView.Name, Helper.GetMethodFault(ex).GetType().Name);
            }
            catch (Exception ex)
            {
                // Rethrows the exception built by FailedToUpgradeVm in the task error branch
                // instead of wrapping it again.
                if (ex is VMwareExceptionHandling.VMwareClientException)
                {
                    throw;
                }

                throw VMwareExceptionHandling.VMwareClientException.FailedToUpgradeVm(vmView.Name, ex.ToString());
            }
        }

        /// <summary>
        /// This method creates a Cd-Rom Spec.
        /// </summary>
        /// <param name="ideCount">Number of ide controllers required</param>
        /// <returns>Collection of CD-Rom Spec</returns>
        public VirtualDeviceConfigSpec[] CreateCdRomDeviceSpec(int ideCount)
        {
            List<VirtualDeviceConfigSpec> cdSpec = new List<VirtualDeviceConfigSpec>();
            // Fixed slots as (controller key, unit number) pairs, filled in this order: 201:0,
            // 200:0, 200:1, 201:1. ideCount must be between 0 and 4; a value of 5 reads past the
            // table and throws, and 0 or less returns an empty array.
            List<int[]> ControllerKeyAndUnitNumber = new List<int[]>()
            {
                new int[]{201,0},
                new int[]{200,0},
                new int[]{200,1},
                new int[]{201,1}
            };

            // New devices get negative temporary keys that count down from -200. For example,
            // ideCount 2 gives key -200 on controller 201 unit 0 and key -201 on controller 200
            // unit 0, so keys stay unique within one spec.
            int key = -200;
            for (int i = 0; i < ideCount; i++)
            {
                int controllerkey = ControllerKeyAndUnitNumber[i][0];
                int unitNumber = ControllerKeyAndUnitNumber[i][1];

                // Each drive uses remote passthrough backing with an empty device name. It starts
                // disconnected, but the guest is allowed to connect it.
                VirtualCdrom cd = new VirtualCdrom
                {
                    Backing = new VirtualCdromRemotePassthroughBackingInfo
                    {
                        DeviceName = string.Empty,
                        Exclusive = false

                    },
                    Connectable = new VirtualDeviceConnectInfo
                    {
                        AllowGuestControl = true,
                        Connected = false,
                        StartConnected = false
                    },
                    ControllerKey = controllerkey,
                    Key = key,
                    UnitNumber = unitNumber
                };
                VirtualDeviceConfigSpec cdSpecItem = new VirtualDeviceConfigSpec
                {
                    Device = cd,
                    Operation = VirtualDeviceConfigSpecOperation.add,
                };
                cdSpec.Add(cdSpecItem);
                key--;
            }
            return cdSpec.ToArray();
        }

        /// <summary>
        /// This method waits for the VM to boot and obtains it's instance UUID.
        /// </summary>
        /// <param name="instanceUuid">Instance Uuid of the Vm.</param>
        public void WaitForMachineBooted(string instanceUuid)
        {
            // Waiting is done entirely by CheckHostName, which receives the instance UUID.
            CheckHostName(instanceUuid);
        }
       /// <summary>
       /// Set the new Value for the ExtraConfig<list type="OptionValue">
       /// </summary>
       /// <param name="vmView">The virtual Machine View</param>
       /// <param name="paramName">The name of the Parameter</param>
       /// <param name="paramValue">The Value of the Extra Config Parameter</param>
        public void SetVmExtraConfigParam(ModelType.IVirtualMachine vmView, string paramName, string paramValue)
        {
            //Before creating Machine Config Spec, check if values are already set
            foreach (OptionValue value in vmView.Config.ExtraConfig)
            {
                // Returns early only when both the key and the value match, ignoring case, so a
                // key already set to a different value still gets reconfigured.
                if (string.Compare(value.Key, paramName, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare((string)value.Value, paramValue, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return;
                }
            }

            VSphereDiagnostics.TraceInformation("Setting {0} value as {1} in machine {2}.", paramName, paramValue, vmView.Name);

            // The spec carries only this one option value; no other setting in configSpec is
            // filled.
            VMware.Interfaces.Contracts.Generated.OptionValue apiDiskMode = new OptionValue()
            {
                Key = paramName,
                Value = paramValue
            };
            VirtualMachineConfigSpec configSpec = new VirtualMachineConfigSpec();
            configSpec.ExtraConfig = new VMware.Interfaces.Contracts.Generated.OptionValue[] { apiDiskMode };

            this.ReconfigureVm(vmView, configSpec);
        }

        /// <summary>
        /// Customize HW spec for the specified VM.
        /// </summary>
        /// <param name="vmView">The virtual machine view</param>
        public void AddSCSIControllersToVM(ModelType.IVirtualMachine vmView)
        {
            // Hardware versions are compared as strings with ignoreCase, so "vmx-04" sorts below
            // "vmx-07" and "vmx-10" sorts above it.
            string version = vmView.Config.Version;
            int ethCount = vmView.Summary.Config.NumEthernetCards.GetValueOrDefault();
            int expectedCount = 4;

            // Remove the SCSI count from previous version.
            if (string.Compare(version, "vmx-07", true) < 0)
            {
                // Below vmx-07, the target counts down with the NIC count. For example, vmx-04
                // with 2 Ethernet cards gives an expected count of 3 before existing controllers
                // are subtracted.
                expectedCount = 5 - ethCount;
            }

            Dictionary<string, string> buscontroller = new Dictionary<string, string>();
            Dictionary<int, string> existingDevice = new Dictionary<int, string>();
            // New controllers default to LsiLogic. If the VM already has SCSI controllers, the
            // type of the last one found replaces the default, so new controllers match it.
            buscontroller["scsi"] = "VirtualLsiLogicController";

            // Each existing SCSI controller lowers the expected count and is recorded by its
            // device key. The loop later uses these keys to avoid taking slots that are already
            // used.
            foreach (VirtualDevice device in vmView.Config.Hardware.Device)
            {
                if (device is VirtualSCSIController)
                {
                    buscontroller["scsi"] = device.GetType().Name;
                    expectedCount--;
                    existingDevice[device.Key] = device.GetType().Name;
                }
            }

            // If the existing controllers already meet the target, no reconfigure is issued.
            if (expectedCount <= 0)
            {
                VSphereDiagnostics.TraceInformation("SCSI controllers are already added to master target.");
                return;
            }

            {
                List<VirtualDeviceConfigSpec> virtualDeviceConfigSpecs = new List<VirtualDeviceConfigSpec>();

                // Tries bus numbers 0 to 3 with keys 1000 plus the bus number, stopping once the
                // count reaches 0. For example, an existing controller with key 1000 and a target
                // of 4 leaves 3, so buses 1, 2 and 3 are added with keys 1001 to 1003.
                for (int scsibusnumber = 0; scsibusnumber < 4 && expectedCount != 0; scsibusnumber++)
                {
                    int key = 1000 + scsibusnumber;

                    if (!existingDevice.ContainsKey(key))
                    {
                        VSphereDiagnostics.TraceInformation("Constructing new SCSI Controller specification : busNumber => {0}, controllerType => {1} , controllerKey => {2}.",
                            scsibusnumber,
                            buscontroller["scsi"],
                            key);

                        VirtualDeviceConfigSpec scsiSpec = NewSCSIControllerSpec(
                            scsibusnumber,
                            VirtualSCSISharing.noSharing,
                            buscontroller["scsi"],
                            key);
                        virtualDeviceConfigSpecs.Add(scsiSpec);
                        expectedCount--;
                    }
                }

                // All new controller specs are applied together in a single ReconfigureVm call.
                this.ReconfigureVm(vmView, virtualDeviceConfigSpecs);
            }
        }
    }
}
