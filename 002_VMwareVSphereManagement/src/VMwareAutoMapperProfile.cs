/*
 * Builds one shared AutoMapper mapper that copies Vim25Api objects into matching contract types,
 * and turns managed object references into an IManagedObjectReference wrapper. The first read of
 * Mapper runs Initialize under a lock, and later reads return the stored instance without taking
 * the lock. Initialize registers every source-to-destination pair, validates the whole
 * configuration, and only then stores the mapper, so a failed validation leaves the field null and
 * the next read tries again. Derived device, backing, file-attribute and performance types are
 * chained to their base maps, so mapping follows the runtime type of each source object.
 */
using System;
using Vim25Api;
using AutoMapper;
using VMware.Interfaces.Models;
using System.Linq.Expressions;
using VMware.VSphere.Management.Logger;
using VMware.VSphere.Management.Models;
using VICDIPInterfaces = VMware.Interfaces.Contracts.Generated;

namespace VMware.VSphere.Management
{
    /// <summary>
    /// Derives from AutoMapper's Profile, but the maps are declared on a MapperConfiguration built
    /// inside Initialize, and callers reach the result through the static Mapper property.
    /// </summary>
    internal class VMwareAutoMapperProfile: Profile
    {
        /// <summary>
        /// Private static lock target for the one-time build, shared by every caller of Mapper.
        /// </summary>
        private static readonly object Obj = new object();
        /// <summary>
        /// Holds the built mapper. It stays null until Initialize has validated the configuration
        /// and created the mapper, and it is assigned only inside the lock.
        /// </summary>
        private static IMapper mapper = null;
        /// <summary>
        /// Builds the mapper lazily on first read with double-checked locking, then returns the
        /// same instance on every later read.
        /// </summary>
        public static IMapper Mapper { 
            get
            {
                // Fast path: once the mapper exists, reads skip the lock entirely.
                if (mapper == null)
                {
                    lock (Obj)
                    {
                        // Checked again inside the lock because another thread may have finished
                        // Initialize while this one waited. Without this check, two threads
                        // arriving together would each build a configuration.
                        if(mapper == null)
                        {
                            Initialize();
                        }                        
                    }
                }                
                // Reached only after a successful Initialize, because a failure rethrows out of
                // the getter.
                return mapper; 
            } 
        }

        /// <summary>
        /// Fixed name that this class reports through AutoMapper's Profile.ProfileName.
        /// </summary>
        public override string ProfileName
        {
            get { return "VMwareAutoMapperProfile"; }
        }

        /// <summary>
        /// Called only from the Mapper getter while the lock is held, so two threads never run it
        /// at once. It can run again later if an earlier attempt threw.
        /// </summary>
        private static void Initialize()
        {
            // Every pair relies on AutoMapper's default convention of copying same-named members,
            // so source and contract types must keep matching property names.
            // AssertConfigurationIsValid reports any destination member that has no matching
            // source member, or whose nested type has no pair registered here.
            var config = new MapperConfiguration(cfg =>
            {
                #region Vim25Api to Interfaces.Contracts

                // Leaf and nested pairs like this one let parent maps map members of these types.
                // Registration order inside the lambda does not matter, because the configuration
                // is built only after the lambda returns.
                cfg.CreateMap<VirtualHardware, VICDIPInterfaces.VirtualHardware>();
                cfg.CreateMap<VirtualMachineConfigInfoDatastoreUrlPair, VICDIPInterfaces.VirtualMachineConfigInfoDatastoreUrlPair>();
                cfg.CreateMap<OptionValue, VICDIPInterfaces.OptionValue>();
                cfg.CreateMap<GuestStackInfo, VICDIPInterfaces.GuestStackInfo>();
                cfg.CreateMap<NetIpRouteConfigInfoGateway, VICDIPInterfaces.NetIpRouteConfigInfoGateway>();
                cfg.CreateMap<NetIpRouteConfigInfoIpRoute, VICDIPInterfaces.NetIpRouteConfigInfoIpRoute>(); 
                cfg.CreateMap<NetIpRouteConfigInfo, VICDIPInterfaces.NetIpRouteConfigInfo>();
                cfg.CreateMap<NetDnsConfigInfo, VICDIPInterfaces.NetDnsConfigInfo>();
                cfg.CreateMap<KeyValue, VICDIPInterfaces.KeyValue>();
                cfg.CreateMap<NetDhcpConfigInfoDhcpOptions, VICDIPInterfaces.NetDhcpConfigInfoDhcpOptions>();
                cfg.CreateMap<NetIpConfigInfoIpAddress, VICDIPInterfaces.NetIpConfigInfoIpAddress>();
                cfg.CreateMap<NetDhcpConfigInfo, VICDIPInterfaces.NetDhcpConfigInfo>();
                cfg.CreateMap<NetIpConfigInfo, VICDIPInterfaces.NetIpConfigInfo>();
                cfg.CreateMap<NetBIOSConfigInfo, VICDIPInterfaces.NetBIOSConfigInfo>();
                cfg.CreateMap<GuestNicInfo, VICDIPInterfaces.GuestNicInfo>();
                cfg.CreateMap<VirtualMachineFileLayoutDiskLayout, VICDIPInterfaces.VirtualMachineFileLayoutDiskLayout>();
                cfg.CreateMap<VirtualMachineFileLayoutExDiskUnit, VICDIPInterfaces.VirtualMachineFileLayoutExDiskUnit>();
                cfg.CreateMap<VirtualMachineFileLayoutExDiskLayout, VICDIPInterfaces.VirtualMachineFileLayoutExDiskLayout>();
                cfg.CreateMap<VirtualMachineFileLayoutExSnapshotLayout, VICDIPInterfaces.VirtualMachineFileLayoutExSnapshotLayout>();
                cfg.CreateMap<VirtualMachineFileLayoutExFileInfo, VICDIPInterfaces.VirtualMachineFileLayoutExFileInfo>();
                cfg.CreateMap<VirtualMachineQuestionInfo, VICDIPInterfaces.VirtualMachineQuestionInfo>();
                cfg.CreateMap<ChoiceOption, VICDIPInterfaces.ChoiceOption>();
                cfg.CreateMap<VirtualMachineMessage, VICDIPInterfaces.VirtualMachineMessage>();
                cfg.CreateMap<VirtualMachineRuntimeInfo, VICDIPInterfaces.VirtualMachineRuntimeInfo>();
                cfg.CreateMap<VirtualMachineGuestSummary, VICDIPInterfaces.VirtualMachineGuestSummary>();
                cfg.CreateMap<VAppProductInfo, VICDIPInterfaces.VAppProductInfo>();
                cfg.CreateMap<ManagedByInfo, VICDIPInterfaces.ManagedByInfo>();
                cfg.CreateMap<FaultToleranceConfigInfo, VICDIPInterfaces.FaultToleranceConfigInfo>();
                cfg.CreateMap<VirtualMachineConfigSummary, VICDIPInterfaces.VirtualMachineConfigSummary>();
                cfg.CreateMap<ID, VICDIPInterfaces.ID>();
                cfg.CreateMap<VirtualDeviceConnectInfo, VICDIPInterfaces.VirtualDeviceConnectInfo>();
                cfg.CreateMap<VirtualDeviceBusSlotInfo, VICDIPInterfaces.VirtualDeviceBusSlotInfo>();
                cfg.CreateMap<DistributedVirtualSwitchPortConnection, VICDIPInterfaces.DistributedVirtualSwitchPortConnection>(); 

                // MoRef
                cfg.CreateMap<ManagedObjectReference, VICDIPInterfaces.ManagedObjectReference>(); 

                cfg.CreateMap<GuestFileInfo, VICDIPInterfaces.GuestFileInfo>();
                cfg.CreateMap<HostMountInfo, VICDIPInterfaces.HostMountInfo>();
                cfg.CreateMap<PerfSampleInfo, VICDIPInterfaces.PerfSampleInfo>();
                cfg.CreateMap<PerfMetricId, VICDIPInterfaces.PerfMetricId>();
                cfg.CreateMap<KeyAnyValue, VICDIPInterfaces.KeyAnyValue>();
                cfg.CreateMap<MethodFault, VICDIPInterfaces.MethodFault>();

                // ManagedObjectReference has two destinations: the plain contract copy registered
                // above and this interface. AutoMapper chooses between them by the destination
                // type requested. An interface cannot be instantiated, so here the destination
                // object is created by passing the source to the VSphereManagedObjectReference
                // constructor.
                cfg.CreateMap<ManagedObjectReference, IManagedObjectReference>()
                    .ConstructUsing(moRef => new VSphereManagedObjectReference(moRef));

                // -- Begin: ExtendTest field support
                cfg.CreateMap<DiskChangeInfo, VICDIPInterfaces.DiskChangeInfo>();
                cfg.CreateMap<DiskChangeExtent, VICDIPInterfaces.DiskChangeExtent>();
                cfg.CreateMap<VirtualMachineCapability, VICDIPInterfaces.VirtualMachineCapability>();
                // Higher-level virtual machine property types whose members can reuse the pairs
                // registered above. Removing a pair that one of them needs makes validation fail.
                cfg.CreateMap<VirtualMachineConfigInfo, VICDIPInterfaces.VirtualMachineConfigInfo>();
                cfg.CreateMap<GuestInfo, VICDIPInterfaces.GuestInfo>();
                cfg.CreateMap<VirtualMachineFileLayout, VICDIPInterfaces.VirtualMachineFileLayout>();
                cfg.CreateMap<VirtualMachineFileLayoutEx, VICDIPInterfaces.VirtualMachineFileLayoutEx>();
                cfg.CreateMap<VirtualMachineSnapshotInfo, VICDIPInterfaces.VirtualMachineSnapshotInfo>();
                cfg.CreateMap<VirtualMachineSnapshotTree, VICDIPInterfaces.VirtualMachineSnapshotTree>();
                cfg.CreateMap<VirtualMachineSummary, VICDIPInterfaces.VirtualMachineSummary>();

                // Base device map. Every device pair below chains back to it through IncludeBase,
                // either directly or via a controller or ethernet card map.
                cfg.CreateMap<VirtualDevice, VICDIPInterfaces.VirtualDevice>();

                // IncludeBase makes the derived map inherit the base map's configuration and
                // registers it with that base. As a result, a member declared as VirtualDevice is
                // mapped to the destination that matches the source's runtime type. For example, a
                // VirtualVmxnet3 is reached through VirtualVmxnet, VirtualEthernetCard and
                // VirtualDevice and comes out as the contract VirtualVmxnet3.
                cfg.CreateMap<VirtualController, VICDIPInterfaces.VirtualController>().IncludeBase<VirtualDevice, VICDIPInterfaces.VirtualDevice>();
                cfg.CreateMap<VirtualSCSIController, VICDIPInterfaces.VirtualSCSIController>().IncludeBase<VirtualController, VICDIPInterfaces.VirtualController>();
                cfg.CreateMap<ParaVirtualSCSIController, VICDIPInterfaces.ParaVirtualSCSIController>().IncludeBase<VirtualSCSIController, VICDIPInterfaces.VirtualSCSIController>();
                cfg.CreateMap<VirtualBusLogicController, VICDIPInterfaces.VirtualBusLogicController>().IncludeBase<VirtualSCSIController, VICDIPInterfaces.VirtualSCSIController>();
                cfg.CreateMap<VirtualLsiLogicController, VICDIPInterfaces.VirtualLsiLogicController>().IncludeBase<VirtualSCSIController, VICDIPInterfaces.VirtualSCSIController>();
                cfg.CreateMap<VirtualLsiLogicSASController, VICDIPInterfaces.VirtualLsiLogicSASController>().IncludeBase<VirtualSCSIController, VICDIPInterfaces.VirtualSCSIController>();
                cfg.CreateMap<VirtualSATAController, VICDIPInterfaces.VirtualSATAController>().IncludeBase<VirtualController, VICDIPInterfaces.VirtualController>();
                cfg.CreateMap<VirtualAHCIController, VICDIPInterfaces.VirtualAHCIController>().IncludeBase<VirtualSATAController, VICDIPInterfaces.VirtualSATAController>();
                cfg.CreateMap<VirtualIDEController, VICDIPInterfaces.VirtualIDEController>().IncludeBase<VirtualController, VICDIPInterfaces.VirtualController>();
                cfg.CreateMap<VirtualSIOController, VICDIPInterfaces.VirtualSIOController>().IncludeBase<VirtualController, VICDIPInterfaces.VirtualController>();
                // Disks derive from VirtualDevice directly. Their backing objects are mapped
                // separately through the VirtualDeviceBackingInfo chain below.
                cfg.CreateMap<VirtualDisk, VICDIPInterfaces.VirtualDisk>().IncludeBase<VirtualDevice, VICDIPInterfaces.VirtualDevice>();
                // Backing info has its own hierarchy rooted here. A backing runtime type with no
                // pair in this chain would be mapped through its nearest registered base and would
                // lose its extra members.
                cfg.CreateMap<VirtualDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceBackingInfo>();
                cfg.CreateMap<VirtualDeviceFileBackingInfo, VICDIPInterfaces.VirtualDeviceFileBackingInfo>().IncludeBase<VirtualDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceBackingInfo>();
                cfg.CreateMap<VirtualDiskFlatVer2BackingInfo, VICDIPInterfaces.VirtualDiskFlatVer2BackingInfo>().IncludeBase<VirtualDeviceFileBackingInfo, VICDIPInterfaces.VirtualDeviceFileBackingInfo>();
                cfg.CreateMap<VirtualDiskRawDiskMappingVer1BackingInfo, VICDIPInterfaces.VirtualDiskRawDiskMappingVer1BackingInfo>().IncludeBase<VirtualDeviceFileBackingInfo, VICDIPInterfaces.VirtualDeviceFileBackingInfo>();
                cfg.CreateMap<VirtualEthernetCard, VICDIPInterfaces.VirtualEthernetCard>().IncludeBase<VirtualDevice, VICDIPInterfaces.VirtualDevice>();
                cfg.CreateMap<VirtualE1000, VICDIPInterfaces.VirtualE1000>().IncludeBase<VirtualEthernetCard, VICDIPInterfaces.VirtualEthernetCard>();
                cfg.CreateMap<VirtualE1000e, VICDIPInterfaces.VirtualE1000e>().IncludeBase<VirtualEthernetCard, VICDIPInterfaces.VirtualEthernetCard>();
                cfg.CreateMap<VirtualVmxnet, VICDIPInterfaces.VirtualVmxnet>().IncludeBase<VirtualEthernetCard, VICDIPInterfaces.VirtualEthernetCard>();
                cfg.CreateMap<VirtualVmxnet2, VICDIPInterfaces.VirtualVmxnet2>().IncludeBase<VirtualVmxnet, VICDIPInterfaces.VirtualVmxnet>();
                cfg.CreateMap<VirtualVmxnet3, VICDIPInterfaces.VirtualVmxnet3>().IncludeBase<VirtualVmxnet, VICDIPInterfaces.VirtualVmxnet>();
                // Distributed-port backing sits directly under VirtualDeviceBackingInfo, while the
                // network backing further down inherits through VirtualDeviceDeviceBackingInfo.
                // Each pair must name its own immediate base.
                cfg.CreateMap<VirtualEthernetCardDistributedVirtualPortBackingInfo, VICDIPInterfaces.VirtualEthernetCardDistributedVirtualPortBackingInfo>().IncludeBase<VirtualDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceBackingInfo>();
                cfg.CreateMap<VirtualCdrom, VICDIPInterfaces.VirtualCdrom>().IncludeBase<VirtualDevice, VICDIPInterfaces.VirtualDevice>();
                cfg.CreateMap<VirtualDeviceRemoteDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceRemoteDeviceBackingInfo>().IncludeBase<VirtualDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceBackingInfo>();
                cfg.CreateMap<VirtualCdromRemotePassthroughBackingInfo, VICDIPInterfaces.VirtualCdromRemotePassthroughBackingInfo>().IncludeBase<VirtualDeviceRemoteDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceRemoteDeviceBackingInfo>();
                cfg.CreateMap<VirtualDeviceDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceDeviceBackingInfo>().IncludeBase<VirtualDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceBackingInfo>();
                cfg.CreateMap<VirtualEthernetCardNetworkBackingInfo, VICDIPInterfaces.VirtualEthernetCardNetworkBackingInfo>().IncludeBase<VirtualDeviceDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceDeviceBackingInfo>();
                cfg.CreateMap<VirtualFloppy, VICDIPInterfaces.VirtualFloppy>().IncludeBase<VirtualDevice, VICDIPInterfaces.VirtualDevice>();
                cfg.CreateMap<VirtualFloppyRemoteDeviceBackingInfo, VICDIPInterfaces.VirtualFloppyRemoteDeviceBackingInfo>().IncludeBase<VirtualDeviceRemoteDeviceBackingInfo, VICDIPInterfaces.VirtualDeviceRemoteDeviceBackingInfo>();
                cfg.CreateMap<VirtualPCNet32, VICDIPInterfaces.VirtualPCNet32>().IncludeBase<VirtualEthernetCard, VICDIPInterfaces.VirtualEthernetCard>();
                cfg.CreateMap<VirtualSriovEthernetCard, VICDIPInterfaces.VirtualSriovEthernetCard>().IncludeBase<VirtualEthernetCard, VICDIPInterfaces.VirtualEthernetCard>();

                cfg.CreateMap<HostHardwareSummary, VICDIPInterfaces.HostHardwareSummary>();
                cfg.CreateMap<HostConfigSummary, VICDIPInterfaces.HostConfigSummary>();
                cfg.CreateMap<GuestListFileInfo, VICDIPInterfaces.GuestListFileInfo>();
                cfg.CreateMap<ListProcessesInGuestResponse, VICDIPInterfaces.ListProcessesInGuestResponse>();
                cfg.CreateMap<ReadEnvironmentVariableInGuestResponse, VICDIPInterfaces.ReadEnvironmentVariableInGuestResponse>();
                cfg.CreateMap<GuestProcessInfo, VICDIPInterfaces.GuestProcessInfo>();
                cfg.CreateMap<GuestFileAttributes, VICDIPInterfaces.GuestFileAttributes>();
                // POSIX attributes extend the generic guest file attribute map. A source typed as
                // GuestFileAttributes whose runtime type is GuestPosixFileAttributes therefore
                // comes out as the POSIX contract type, with its extra members kept.
                cfg.CreateMap<GuestPosixFileAttributes, VICDIPInterfaces.GuestPosixFileAttributes>().IncludeBase<GuestFileAttributes, VICDIPInterfaces.GuestFileAttributes>();
                cfg.CreateMap<Description, VICDIPInterfaces.Description>();
                cfg.CreateMap<ElementDescription, VICDIPInterfaces.ElementDescription>().IncludeBase<Description, VICDIPInterfaces.Description>();
                cfg.CreateMap<DatastoreHostMount, VICDIPInterfaces.DatastoreHostMount>();
                cfg.CreateMap<DatastoreSummary, VICDIPInterfaces.DatastoreSummary>();
                cfg.CreateMap<PerfCounterInfo, VICDIPInterfaces.PerfCounterInfo>();
                cfg.CreateMap<PerfQuerySpec, VICDIPInterfaces.PerfQuerySpec>();
                cfg.CreateMap<PerfEntityMetricBase, VICDIPInterfaces.PerfEntityMetricBase>();
                // Performance results follow the same pattern: entity metrics and integer series
                // include their base maps, so values held in base-typed members keep their
                // concrete type after mapping.
                cfg.CreateMap<PerfEntityMetric, VICDIPInterfaces.PerfEntityMetric>().IncludeBase<PerfEntityMetricBase, VICDIPInterfaces.PerfEntityMetricBase>();
                cfg.CreateMap<PerfInterval, VICDIPInterfaces.PerfInterval>();
                cfg.CreateMap<PerfMetricSeries, VICDIPInterfaces.PerfMetricSeries>();
                cfg.CreateMap<PerfMetricIntSeries, VICDIPInterfaces.PerfMetricIntSeries>().IncludeBase<PerfMetricSeries, VICDIPInterfaces.PerfMetricSeries>();
                cfg.CreateMap<PerfProviderSummary, VICDIPInterfaces.PerfProviderSummary>();
                cfg.CreateMap<LocalizableMessage, VICDIPInterfaces.LocalizableMessage>();
                cfg.CreateMap<LocalizedMethodFault, VICDIPInterfaces.LocalizedMethodFault>();
                cfg.CreateMap<TaskInfo, VICDIPInterfaces.TaskInfo>();
                cfg.CreateMap<TaskInfoState, VICDIPInterfaces.TaskInfoState>();
                cfg.CreateMap<TaskReason, VICDIPInterfaces.TaskReason>();
                // -- End: ExtendTest field support

                #endregion

            });

            try
            {
                // Validation runs before the mapper is created, so a misconfigured pair is
                // reported here on first use rather than on some later Map call.
                config.AssertConfigurationIsValid();
                // Assigned only after validation passes, so a read never returns a mapper built
                // from a configuration that failed validation.
                mapper = config.CreateMapper();
            }
            catch (Exception e)
            {
                // Traces the failure with the exception message before passing it on to whoever
                // read Mapper.
                VSphereDiagnostics.TraceException(
                    tracer: VSphereDiagnostics.Tracer("Initialize"),
                    exception: e,
                    message: "Exception caught in auto mapper: {0}.",
                    args: e.Message);
                // Rethrows with the original stack trace. Because mapper was not assigned, the
                // next read of Mapper runs Initialize again.
                throw;
            }
        }
    }
}
