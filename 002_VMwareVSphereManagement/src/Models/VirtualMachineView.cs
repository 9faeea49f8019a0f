/*
 * View of a virtual machine. PopulateView turns the property collector result into contract
 * objects through the shared AutoMapper profile, and the operation methods forward to the vSphere
 * service using the view's own reference. Properties arrive either as whole objects such as
 * "config" or "summary", when every property was fetched, or as the dotted sub-paths in
 * virtualMachineProperties, which PopulateView assembles into new objects. Most operations return
 * a wrapped reference to the server task and do not wait on it. Each method casts references to
 * VSphereManagedObjectReference, so any other IManagedObjectReference implementation fails with
 * InvalidCastException.
 */
using System;
using System.Linq;
using AutoMapper;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.Logger;
using VMware.VSphere.Management.Operations;

namespace VMware.VSphere.Management.Models
{
    internal class VirtualMachineView : ManagedEntityView, IVirtualMachine
    {
        /// <summary>
        /// Paths this view reads; GetMappedProperties returns this array so these names stay out of
        /// UnmappedProperties. The whole "config", "layout" and "summary" objects are not listed,
        /// so when they are returned they fall to the base loop, which stores neither data objects
        /// nor strings.
        /// </summary>
        private static string[] virtualMachineProperties = new string[]
         {
             "name",
             "capability",
             "config.annotation",
             "config.changeTrackingEnabled",
             "config.datastoreUrl",
             "config.extraConfig",
             "config.guestFullName",
             "config.hardware.device",
             "config.instanceUuid",
             "config.firmware",
             "config.uuid",
             "config.version",
             "datastore",
             "guest",
             "layout.disk",
             "layoutEx",
             "parent",
             "parentVApp",
             "resourcePool",
             "snapshot",
             "summary.config",
             "summary.guest",
             "summary.runtime"
        };

        /// <summary>
        /// The base constructor does all population through PopulateView, so this body has nothing
        /// left to do.
        /// </summary>
        public VirtualMachineView(Vim25Api.VimPortType service, Vim25Api.ServiceContent serviceContent, Vim25Api.ObjectContent virtualMachine)
            : base(service, serviceContent, virtualMachine)
        {
        }

        public VirtualMachineCapability Capability { get; private set; }

        public VirtualMachineConfigInfo Config { get; private set; }

        public IManagedObjectReference[] Datastore { get; private set; }

        public IManagedObjectReference ParentVApp { get; private set; }

        public GuestInfo Guest { get; private set; }

        public VirtualMachineFileLayout Layout { get; private set; }

        public VirtualMachineFileLayoutEx LayoutEx { get; private set; }

        public IManagedObjectReference ResourcePool { get; private set; }

        public VirtualMachineSnapshotInfo Snapshot { get; private set; }

        public VirtualMachineSummary Summary { get; private set; }

        /// <summary>
        /// This returns the same array instance as GetMappedProperties, so writing into it changes
        /// what counts as mapped for every view.
        /// </summary>
        internal static string[] VirtualMachineProperties
        {
            get { return virtualMachineProperties; }
        }

        /// <summary>
        /// Asks the server to mount the tools installer for this VM; no task reference is returned.
        /// </summary>
        public void MountToolsInstaller()
        {
            try
            {
                Service.MountToolsInstaller(((VSphereManagedObjectReference)this.MoRef).InternalMoRef);
            }
            catch (System.ServiceModel.FaultException faultException) when (faultException.IsMethodFault())
            {
                // Only faults that pass IsMethodFault reach this line, and they are rethrown
                // wrapped in VimException; any other exception propagates as it is.
                throw new VimException(faultException);
            }
        }

        /// <summary>
        /// The contract spec is converted back to the SOAP type with the reverse mapper profile
        /// before the reconfigure task starts. The returned reference points to the task, not to
        /// the VM.
        /// </summary>
        public IManagedObjectReference ReconfigVM_Task(VirtualMachineConfigSpec spec)
        {
            Vim25Api.VirtualMachineConfigSpec vmConfigSpec = VMwareReverseMapperProfile.Mapper.Map<Vim25Api.VirtualMachineConfigSpec>(spec);
            return new VSphereManagedObjectReference(Service.ReconfigVM_Task(((VSphereManagedObjectReference)this.MoRef).InternalMoRef, vmConfigSpec));
        }

        /// <summary>
        /// Asks for the changed areas of the given disk device, starting at startOffset and
        /// compared with changeId, against the given snapshot, then maps the SOAP result to the
        /// contract DiskChangeInfo. The snapshot must also be a VSphereManagedObjectReference.
        /// </summary>
        public DiskChangeInfo QueryChangedDiskAreas(IManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            var diskChangeInfoResult = Service.QueryChangedDiskAreas(((VSphereManagedObjectReference)this.MoRef).InternalMoRef,
                                                                     ((VSphereManagedObjectReference)snapshot).InternalMoRef,
                                                                     deviceKey,
                                                                     startOffset,
                                                                     changeId);
            return VMwareAutoMapperProfile.Mapper.Map<DiskChangeInfo>(diskChangeInfoResult);
        }

        /// <summary>
        /// Name, description and the memory and quiesce flags are passed through unchanged; the
        /// result references the snapshot creation task.
        /// </summary>
        public IManagedObjectReference CreateSnapshot_Task(string name, string description, bool memory, bool quiesce)
        {
            return new VSphereManagedObjectReference(Service.CreateSnapshot_Task(((VSphereManagedObjectReference)this.MoRef).InternalMoRef, name, description, memory, quiesce));
        }

        /// <summary>
        /// This is called on the snapshot's reference rather than the VM's, with a null host
        /// argument; suppressPowerOn defaults to false.
        /// </summary>
        public IManagedObjectReference RevertSnapshot_Task(IManagedObjectReference snapshotMoRef, bool suppressPowerOn = false)
        {
            return new VSphereManagedObjectReference(Service.RevertToSnapshot_Task(((VSphereManagedObjectReference)snapshotMoRef).InternalMoRef, null, suppressPowerOn));
        }

        /// <summary>
        /// This is also called on the snapshot's reference; removeChildren and consolidate are
        /// forwarded unchanged.
        /// </summary>
        public IManagedObjectReference RemoveSnapshot_Task(IManagedObjectReference snapshotMoRef, bool removeChildren, bool consolidate)
        {
            return new VSphereManagedObjectReference(Service.RemoveSnapshot_Task(((VSphereManagedObjectReference)snapshotMoRef).InternalMoRef, removeChildren, consolidate));
        }

        public IManagedObjectReference RemoveAllSnapshots_Task(bool consolidate)
        {
            return new VSphereManagedObjectReference(Service.RemoveAllSnapshots_Task(((VSphereManagedObjectReference)this.MoRef).InternalMoRef, consolidate));
        }

        public IManagedObjectReference ConsolidateVMDisks_Task()
        {
            // Starts disk consolidation for this VM; the returned reference is the consolidation
            // task.
            return new VSphereManagedObjectReference(Service.ConsolidateVMDisks_Task(((VSphereManagedObjectReference)this.MoRef).InternalMoRef));
        }

        /// <summary>
        /// Answers a pending VM question, passing questionId and answerChoice through without
        /// checks.
        /// </summary>
        public void AnswerQuestion(string questionId, string answerChoice)
        {
            Service.AnswerVM(((VSphereManagedObjectReference)this.MoRef).InternalMoRef, questionId, answerChoice);
        }

        /// <summary>
        /// hostMoref is cast and read without a null check, so passing null throws
        /// NullReferenceException.
        /// </summary>
        public IManagedObjectReference PowerOnVM_Task(IManagedObjectReference hostMoref)
        {
            return new VSphereManagedObjectReference(Service.PowerOnVM_Task(((VSphereManagedObjectReference)this.MoRef).InternalMoRef, ((VSphereManagedObjectReference)hostMoref).InternalMoRef));
        }

        /// <summary>
        /// Sends a guest shutdown request and returns no task reference to wait on.
        /// </summary>
        public void ShutdownGuest()
        {
            Service.ShutdownGuest(((VSphereManagedObjectReference)this.MoRef).InternalMoRef);
        }

        public IManagedObjectReference PowerOffVM_Task()
        {
            return new VSphereManagedObjectReference(Service.PowerOffVM_Task(((VSphereManagedObjectReference)this.MoRef).InternalMoRef));
        }

        /// <summary>
        /// Unregisters the VM through the service; this view keeps its data afterwards.
        /// </summary>
        public void UnregisterVM()
        {
            Service.UnregisterVM(((VSphereManagedObjectReference)this.MoRef).InternalMoRef);
        }

        /// <summary>
        /// Destroy_Task is called on the VM's own reference; its task is not waited on.
        /// </summary>
        public void Destroy()
        {
            Service.Destroy_Task(((VSphereManagedObjectReference)this.MoRef).InternalMoRef);
        }

        /// <summary>
        /// Every read sits inside one try block. An exception from a cast or a mapping is traced
        /// with the VM name and swallowed, so properties after the failing one keep their earlier
        /// values or stay unset.
        /// </summary>
        protected override void PopulateView(Vim25Api.ObjectContent virtualMachine)
        {
            object tempObject = null;
            var dictionary = virtualMachine.propSet.ToDictionary(p => p.name, p => (object)p.val);

            try
            {
                if (dictionary.TryGetValue("capability", out tempObject))
                {
                    // A value of another type under this key throws InvalidCastException, which
                    // the catch below turns into a trace.
                    var capabilityResult = (Vim25Api.VirtualMachineCapability)tempObject;
                    this.Capability = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineCapability>(capabilityResult);
                }
                else
                {
                    // Without a capability entry, the VM is treated as not supporting change
                    // tracking.
                    this.Capability = new VirtualMachineCapability();
                    this.Capability.ChangeTrackingSupported = false;
                }

                // A whole "config" object comes back only when all properties were fetched.
                // Otherwise a new config with an empty VirtualHardware is filled from the
                // requested sub-paths, so Hardware exists for the device assignment below.
                if (dictionary.TryGetValue("config", out tempObject))
                {
                    var configResult = (Vim25Api.VirtualMachineConfigInfo)tempObject;
                    this.Config = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineConfigInfo>(configResult);
                }
                else
                {
                    this.Config = new VirtualMachineConfigInfo();
                    this.Config.Hardware = new VirtualHardware();

                    // Each sub-path is copied only when present; a missing one leaves the default
                    // of the new object.
                    if (dictionary.TryGetValue("config.changeTrackingEnabled", out tempObject))
                    {
                        var result = (bool)tempObject;
                        this.Config.ChangeTrackingEnabled = result;
                    }
                    if (dictionary.TryGetValue("config.datastoreUrl", out tempObject))
                    {
                        var dataStoreUrlPairResult = (Vim25Api.VirtualMachineConfigInfoDatastoreUrlPair[])tempObject;
                        this.Config.datastoreUrl = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineConfigInfoDatastoreUrlPair[]>(dataStoreUrlPairResult);
                    }
                    if (dictionary.TryGetValue("config.extraConfig", out tempObject))
                    {
                        var optionValueResult = (Vim25Api.OptionValue[])tempObject;
                        this.Config.ExtraConfig = VMwareAutoMapperProfile.Mapper.Map<OptionValue[]>(optionValueResult);
                    }
                    if (dictionary.TryGetValue("config.guestFullName", out tempObject))
                    {
                        var result = (string)tempObject;
                        this.Config.GuestFullName = result;
                    }
                    if (dictionary.TryGetValue("config.firmware", out tempObject))
                    {
                        var result = (string)tempObject;
                        this.Config.Firmware = result;
                    }
                    if (dictionary.TryGetValue("config.hardware.device", out tempObject))
                    {
                        var virtualDeviceResult = (Vim25Api.VirtualDevice[])tempObject;
                        // Device depends on the Hardware object created above; without it this
                        // assignment would throw.
                        this.Config.Hardware.Device = VMwareAutoMapperProfile.Mapper.Map<VirtualDevice[]>(virtualDeviceResult);
                    }
                    if (dictionary.TryGetValue("config.instanceUuid", out tempObject))
                    {
                        var result = (string)tempObject;
                        this.Config.InstanceUuid = result;
                    }
                    if (dictionary.TryGetValue("config.uuid", out tempObject))
                    {
                        var result = (string)tempObject;
                        this.Config.Uuid = result;
                    }
                    if (dictionary.TryGetValue("config.version", out tempObject))
                    {
                        var result = (string)tempObject;
                        this.Config.Version = result;
                    }
                    if (dictionary.TryGetValue("config.annotation", out tempObject))
                    {
                        var result = (string)tempObject; ;
                        this.Config.Annotation = result;
                    }
                }

                // When no datastore entry comes back, Datastore keeps its previous value. Snapshot
                // below behaves differently and is reset to null.
                if (dictionary.TryGetValue("datastore", out tempObject))
                {
                    var dataStoreResult = ((Vim25Api.ManagedObjectReference[])tempObject);
                    // Each raw reference is wrapped, giving an array of the same length and order.
                    IManagedObjectReference[] dataStore = dataStoreResult.Select(ds => new VSphereManagedObjectReference(ds)).ToArray();
                    Datastore = dataStore;
                }
                if (dictionary.TryGetValue("guest", out tempObject))
                {
                    var guestResult = ((Vim25Api.GuestInfo)tempObject);
                    this.Guest = VMwareAutoMapperProfile.Mapper.Map<GuestInfo>(guestResult);
                }
                // Same whole-or-parts pattern as config. "layout" is not in the requested list, so
                // with that list only layout.disk fills a new layout.
                if (dictionary.TryGetValue("layout", out tempObject))
                {
                    var guestResult = ((Vim25Api.VirtualMachineFileLayout)tempObject);
                    this.Layout = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineFileLayout>(guestResult);
                }
                else
                {
                    this.Layout = new VirtualMachineFileLayout();
                    if (dictionary.TryGetValue("layout.disk", out tempObject))
                    {
                        var virtualMachineFileLayoutDiskLayoutResult = (Vim25Api.VirtualMachineFileLayoutDiskLayout[])tempObject;
                        this.Layout.Disk = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineFileLayoutDiskLayout[]>(virtualMachineFileLayoutDiskLayoutResult);
                    }
                }
                if (dictionary.TryGetValue("layoutEx", out tempObject))
                {
                    var layoutExResult = ((Vim25Api.VirtualMachineFileLayoutEx)tempObject);
                    this.LayoutEx = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineFileLayoutEx>(layoutExResult);
                }
                if (dictionary.TryGetValue("parentVApp", out tempObject))
                {
                    this.ParentVApp = new VSphereManagedObjectReference(tempObject as Vim25Api.ManagedObjectReference);
                }
                if (dictionary.TryGetValue("resourcePool", out tempObject))
                {
                    this.ResourcePool = new VSphereManagedObjectReference(tempObject as Vim25Api.ManagedObjectReference);
                }
                // Snapshot is set to null when the entry is absent, so a refresh without it drops
                // any earlier value.
                if (dictionary.TryGetValue("snapshot", out tempObject))
                {
                    var virtualMachineSnapshotInfoResult = (Vim25Api.VirtualMachineSnapshotInfo)tempObject;
                    this.Snapshot = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineSnapshotInfo>(virtualMachineSnapshotInfoResult);
                }
                else
                {
                    this.Snapshot = null;
                }
                // Summary follows the same pattern: the whole summary when fetched, otherwise a
                // new one holding only the config, guest and runtime parts that came back.
                if (dictionary.TryGetValue("summary", out tempObject))
                {
                    var summaryResult = (Vim25Api.VirtualMachineSummary)tempObject;
                    this.Summary = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineSummary>(summaryResult);
                }
                else
                {
                    this.Summary = new VirtualMachineSummary();
                    if (dictionary.TryGetValue("summary.config", out tempObject))
                    {
                        var summaryConfigResult = (Vim25Api.VirtualMachineConfigSummary)tempObject;
                        this.Summary.Config = VMwareAutoMapperProfile.Mapper.Map<Interfaces.Contracts.Generated.VirtualMachineConfigSummary>(summaryConfigResult);
                    }
                    if (dictionary.TryGetValue("summary.guest", out tempObject))
                    {
                        var summaryConfigResult = (Vim25Api.VirtualMachineGuestSummary)tempObject;
                        this.Summary.Guest = VMwareAutoMapperProfile.Mapper.Map<Interfaces.Contracts.Generated.VirtualMachineGuestSummary>(summaryConfigResult);
                    }
                    if (dictionary.TryGetValue("summary.runtime", out tempObject))
                    {
                        var summaryConfigResult = (Vim25Api.VirtualMachineRuntimeInfo)tempObject;
                        this.Summary.Runtime = VMwareAutoMapperProfile.Mapper.Map<Interfaces.Contracts.Generated.VirtualMachineRuntimeInfo>(summaryConfigResult);
                    }
                }
            }
            catch (Exception ex)
            {
                // The base class sets Name before PopulateView runs, so the trace can identify the
                // VM.
                VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), ex, "Caught exception in mapping for the VM {0}.", Name);
            }
        }

        /// <summary>
        /// Returning the full path list keeps each requested sub-path, such as config.uuid, out of
        /// UnmappedProperties.
        /// </summary>
        protected override string[] GetMappedProperties()
        {
            return virtualMachineProperties;
        }
    }
}
