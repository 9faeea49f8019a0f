/*
 * Builds one shared AutoMapper IMapper that converts this library's model objects back into the
 * matching Vim25Api types, so model values can be passed to vSphere API calls. The static Mapper
 * property builds it on first read, calling Initialize under a lock. Initialize registers one map
 * per model/Vim25Api type pair and links device, controller, backing, file-attribute and
 * performance subtypes to their base maps. It then validates the whole configuration and stores
 * the mapper only if validation passes. Callers just read Mapper and call Map; the lock object and
 * the mapper field are the only shared state.
 */
#pragma warning disable 1591
#region Using Directives

using System;

using AutoMapper;

using VmodlTypes = Vim25Api;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Models;
using VMware.VSphere.Management.Logger;

#endregion

namespace VMware.VSphere.Management
{
  /// <summary>
  /// The maps are not declared in a constructor of this profile. Initialize registers them directly
  /// on a MapperConfiguration expression, so creating an instance of this class adds no maps.
  /// </summary>
  internal class VMwareReverseMapperProfile : Profile
  {
    /// <summary>
    /// Lock target used only by the Mapper getter, so that only one thread at a time can run
    /// Initialize.
    /// </summary>
    private static readonly object Obj = new object();
    /// <summary>
    /// Stays null until Initialize has validated the configuration and created the mapper. The
    /// Mapper getter treats null as "not built yet".
    /// </summary>
    private static IMapper mapper; 
    /// <summary>
    /// Lazily built, process-wide mapper. The first read pays the cost of building and validating
    /// every map below; later reads return the same instance.
    /// </summary>
    public static IMapper Mapper
    {
      get
      {
        // This unlocked check lets every read after the first skip the lock once the mapper
        // exists.
        if(mapper == null)
        {
          lock (Obj)
          {
            // Checked again inside the lock. A thread that was waiting while another thread built
            // the mapper then finds it set and does not build a second one.
            if(mapper == null)
            {
              Initialize();
            }
          }
        }
        return mapper;
      }
    }
    /// <summary>
    /// Fixed name reported for this profile through AutoMapper's Profile base class.
    /// </summary>
    public override string ProfileName
    {
      get
      {
        return "VMwareReverseMapperProfile";
      }
    }
    /// <summary>
    /// Creates the configuration, asserts that it is valid and assigns the mapper field. If
    /// anything throws, the field stays null, so the next Mapper read runs Initialize again and
    /// meets the same error.
    /// </summary>
    private static void Initialize()
    {
      var MapperConfigurations = new MapperConfiguration(cfg =>
      {
        
        // MemberList.Destination makes AssertConfigurationIsValid require that every member of the
        // Vim25Api target type is matched by a source member or configured. Adding a member to a
        // target type without a matching model member makes Initialize throw.
        cfg.CreateMap<Description, VmodlTypes.Description>(MemberList.Destination);
        cfg.CreateMap<VirtualHardware, VmodlTypes.VirtualHardware>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineConfigInfoDatastoreUrlPair, VmodlTypes.VirtualMachineConfigInfoDatastoreUrlPair>(MemberList.Destination);
        cfg.CreateMap<GuestStackInfo, VmodlTypes.GuestStackInfo>(MemberList.Destination);
        cfg.CreateMap<NetIpRouteConfigInfoGateway, VmodlTypes.NetIpRouteConfigInfoGateway>(MemberList.Destination);
        cfg.CreateMap<NetIpRouteConfigInfoIpRoute, VmodlTypes.NetIpRouteConfigInfoIpRoute>(MemberList.Destination);
        cfg.CreateMap<NetIpRouteConfigInfo, VmodlTypes.NetIpRouteConfigInfo>(MemberList.Destination);
        cfg.CreateMap<NetDnsConfigInfo, VmodlTypes.NetDnsConfigInfo>(MemberList.Destination);
        cfg.CreateMap<KeyValue, VmodlTypes.KeyValue>(MemberList.Destination);
        cfg.CreateMap<NetDhcpConfigInfoDhcpOptions, VmodlTypes.NetDhcpConfigInfoDhcpOptions>(MemberList.Destination);
        cfg.CreateMap<NetIpConfigInfoIpAddress, VmodlTypes.NetIpConfigInfoIpAddress>(MemberList.Destination);
        cfg.CreateMap<NetDhcpConfigInfo, VmodlTypes.NetDhcpConfigInfo>(MemberList.Destination);
        cfg.CreateMap<NetIpConfigInfo, VmodlTypes.NetIpConfigInfo>(MemberList.Destination); 
        cfg.CreateMap<NetBIOSConfigInfo, VmodlTypes.NetBIOSConfigInfo>(MemberList.Destination);
        cfg.CreateMap<GuestNicInfo, VmodlTypes.GuestNicInfo>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileLayoutDiskLayout, VmodlTypes.VirtualMachineFileLayoutDiskLayout>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileLayoutExDiskUnit, VmodlTypes.VirtualMachineFileLayoutExDiskUnit>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileLayoutExDiskLayout, VmodlTypes.VirtualMachineFileLayoutExDiskLayout>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileLayoutExSnapshotLayout, VmodlTypes.VirtualMachineFileLayoutExSnapshotLayout>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileLayoutExFileInfo, VmodlTypes.VirtualMachineFileLayoutExFileInfo>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineQuestionInfo, VmodlTypes.VirtualMachineQuestionInfo>(MemberList.Destination);
        cfg.CreateMap<ElementDescription, VmodlTypes.ElementDescription>(MemberList.Destination);
        cfg.CreateMap<ChoiceOption, VmodlTypes.ChoiceOption>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineMessage, VmodlTypes.VirtualMachineMessage>(MemberList.Destination);
        // An interface cannot be mapped member by member, so the target is chosen by the source's
        // runtime type. A VSphereManagedObjectReference yields the Vim25Api reference it wraps in
        // InternalMoRef; any other implementation yields null from the construction step.
        cfg.CreateMap<IManagedObjectReference, VmodlTypes.ManagedObjectReference>().ConstructUsing((src, dest) => { if (src is VSphereManagedObjectReference) return ((VSphereManagedObjectReference)src).InternalMoRef; return null; });
        cfg.CreateMap<VirtualMachineRuntimeInfo, VmodlTypes.VirtualMachineRuntimeInfo>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineGuestSummary, VmodlTypes.VirtualMachineGuestSummary>(MemberList.Destination);
        cfg.CreateMap<VAppProductInfo, VmodlTypes.VAppProductInfo>(MemberList.Destination);
        cfg.CreateMap<ManagedByInfo, VmodlTypes.ManagedByInfo>(MemberList.Destination);
        cfg.CreateMap<FaultToleranceConfigInfo, VmodlTypes.FaultToleranceConfigInfo>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineConfigSummary, VmodlTypes.VirtualMachineConfigSummary>(MemberList.Destination);
        cfg.CreateMap<ID, VmodlTypes.ID>(MemberList.Destination);
        cfg.CreateMap<VirtualDeviceConnectInfo, VmodlTypes.VirtualDeviceConnectInfo>(MemberList.Destination);
        cfg.CreateMap<VirtualDeviceBusSlotInfo, VmodlTypes.VirtualDeviceBusSlotInfo>(MemberList.Destination); 
        cfg.CreateMap<DistributedVirtualSwitchPortConnection, VmodlTypes.DistributedVirtualSwitchPortConnection>(MemberList.Destination);
        cfg.CreateMap<GuestFileInfo, VmodlTypes.GuestFileInfo>(MemberList.Destination);
        cfg.CreateMap<HostMountInfo, VmodlTypes.HostMountInfo>(MemberList.Destination);
        cfg.CreateMap<PerfSampleInfo, VmodlTypes.PerfSampleInfo>(MemberList.Destination);
        cfg.CreateMap<PerfMetricId, VmodlTypes.PerfMetricId>(MemberList.Destination);
        cfg.CreateMap<KeyAnyValue, VmodlTypes.KeyAnyValue>(MemberList.Destination);
        // The per-type maps above cover the nested value types that the larger VM, guest, file and
        // performance maps below contain. AutoMapper resolves those nested members through these
        // registrations.
        cfg.CreateMap<MethodFault, VmodlTypes.MethodFault>();

        // Adding individual mappings

        cfg.CreateMap<VirtualMachineConfigSpec, VmodlTypes.VirtualMachineConfigSpec>(MemberList.Destination);
        // Spec and configuration maps used when model objects describing VM changes are turned
        // into request objects.
        cfg.CreateMap<VirtualMachineProfileSpec, VmodlTypes.VirtualMachineProfileSpec>(MemberList.Destination);
        // Also registered with a map, so members of this type inside VirtualDeviceConfigSpec
        // resolve through it.
        cfg.CreateMap<VirtualDeviceConfigSpecOperation, VmodlTypes.VirtualDeviceConfigSpecOperation>(MemberList.Destination);
        cfg.CreateMap<VirtualDeviceConfigSpec, VmodlTypes.VirtualDeviceConfigSpec>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileInfo, VmodlTypes.VirtualMachineFileInfo>(MemberList.Destination);
        cfg.CreateMap<OptionValue, VmodlTypes.OptionValue>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineSnapshotTree, VmodlTypes.VirtualMachineSnapshotTree>(MemberList.Destination);
        cfg.CreateMap<DiskChangeInfo, VmodlTypes.DiskChangeInfo>(MemberList.Destination);
        cfg.CreateMap<DiskChangeExtent, VmodlTypes.DiskChangeExtent>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineCapability, VmodlTypes.VirtualMachineCapability>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineConfigInfo, VmodlTypes.VirtualMachineConfigInfo>(MemberList.Destination);
        cfg.CreateMap<GuestInfo, VmodlTypes.GuestInfo>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileLayout, VmodlTypes.VirtualMachineFileLayout>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineSnapshotInfo, VmodlTypes.VirtualMachineSnapshotInfo>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineSummary, VmodlTypes.VirtualMachineSummary>(MemberList.Destination);
        cfg.CreateMap<VirtualDevice, VmodlTypes.VirtualDevice>(MemberList.Destination);
        // IncludeBase makes this map inherit the configuration of the base map. AutoMapper also
        // uses it to pick the derived map when a member typed as the base holds this subtype at
        // run time. For example, a device list holding a VirtualSCSIController comes out as a
        // Vim25Api VirtualSCSIController, not a plain VirtualDevice.
        cfg.CreateMap<VirtualController, VmodlTypes.VirtualController>(MemberList.Destination).IncludeBase<VirtualDevice, VmodlTypes.VirtualDevice>();

        // The controller maps form a chain. ParaVirtualSCSIController includes
        // VirtualSCSIController, which includes VirtualController, which includes VirtualDevice.
        // Each level therefore inherits the member configuration of every level above it.
        cfg.CreateMap<VirtualSCSIController, VmodlTypes.VirtualSCSIController>(MemberList.Destination).IncludeBase<VirtualController, VmodlTypes.VirtualController>();
        cfg.CreateMap<ParaVirtualSCSIController, VmodlTypes.ParaVirtualSCSIController>(MemberList.Destination).IncludeBase<VirtualSCSIController, VmodlTypes.VirtualSCSIController>();
        cfg.CreateMap<VirtualBusLogicController, VmodlTypes.VirtualBusLogicController>(MemberList.Destination).IncludeBase<VirtualSCSIController, VmodlTypes.VirtualSCSIController>();
        cfg.CreateMap<VirtualLsiLogicController, VmodlTypes.VirtualLsiLogicController>(MemberList.Destination).IncludeBase<VirtualSCSIController, VmodlTypes.VirtualSCSIController>();
        cfg.CreateMap<VirtualLsiLogicSASController, VmodlTypes.VirtualLsiLogicSASController>(MemberList.Destination).IncludeBase<VirtualSCSIController, VmodlTypes.VirtualSCSIController>();
        cfg.CreateMap<VirtualSATAController, VmodlTypes.VirtualSATAController>(MemberList.Destination).IncludeBase<VirtualController, VmodlTypes.VirtualController>();
        cfg.CreateMap<VirtualAHCIController, VmodlTypes.VirtualAHCIController>(MemberList.Destination).IncludeBase<VirtualSATAController, VmodlTypes.VirtualSATAController>();
        cfg.CreateMap<VirtualIDEController, VmodlTypes.VirtualIDEController>(MemberList.Destination).IncludeBase<VirtualController, VmodlTypes.VirtualController>();
        cfg.CreateMap<VirtualSIOController, VmodlTypes.VirtualSIOController>(MemberList.Destination).IncludeBase<VirtualController, VmodlTypes.VirtualController>();

        // Disks, network cards, CD-ROMs and floppies each include VirtualDevice, so a mixed device
        // collection maps every element to its own Vim25Api subtype.
        cfg.CreateMap<VirtualDisk, VmodlTypes.VirtualDisk>(MemberList.Destination).IncludeBase<VirtualDevice, VmodlTypes.VirtualDevice>(); 
        // Root of the backing hierarchy. The file, device, remote-device and distributed-port
        // backing maps below include it, directly or through an intermediate base.
        cfg.CreateMap<VirtualDeviceBackingInfo, VmodlTypes.VirtualDeviceBackingInfo>(MemberList.Destination); 
        // File-based backings sit between the base backing and the flat and raw-mapping disk
        // backings. Both of those include this map rather than the root.
        cfg.CreateMap<VirtualDeviceFileBackingInfo, VmodlTypes.VirtualDeviceFileBackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceBackingInfo, VmodlTypes.VirtualDeviceBackingInfo>();  
        cfg.CreateMap<VirtualDiskFlatVer2BackingInfo, VmodlTypes.VirtualDiskFlatVer2BackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceFileBackingInfo, VmodlTypes.VirtualDeviceFileBackingInfo>();
        cfg.CreateMap<VirtualDiskRawDiskMappingVer1BackingInfo, VmodlTypes.VirtualDiskRawDiskMappingVer1BackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceFileBackingInfo, VmodlTypes.VirtualDeviceFileBackingInfo>();
        cfg.CreateMap<VirtualEthernetCard, VmodlTypes.VirtualEthernetCard>(MemberList.Destination).IncludeBase<VirtualDevice, VmodlTypes.VirtualDevice>();
        cfg.CreateMap<VirtualE1000, VmodlTypes.VirtualE1000>(MemberList.Destination).IncludeBase<VirtualEthernetCard, VmodlTypes.VirtualEthernetCard>();
        cfg.CreateMap<VirtualE1000e, VmodlTypes.VirtualE1000e>(MemberList.Destination).IncludeBase<VirtualEthernetCard, VmodlTypes.VirtualEthernetCard>();
        cfg.CreateMap<VirtualVmxnet, VmodlTypes.VirtualVmxnet>(MemberList.Destination).IncludeBase<VirtualEthernetCard, VmodlTypes.VirtualEthernetCard>();
        cfg.CreateMap<VirtualVmxnet2, VmodlTypes.VirtualVmxnet2>(MemberList.Destination).IncludeBase<VirtualVmxnet, VmodlTypes.VirtualVmxnet>();
        cfg.CreateMap<VirtualVmxnet3, VmodlTypes.VirtualVmxnet3>(MemberList.Destination).IncludeBase<VirtualVmxnet, VmodlTypes.VirtualVmxnet>();
        // This network backing includes the root backing map directly, while the plain network
        // backing at the card-backing entry below includes VirtualDeviceDeviceBackingInfo.
        cfg.CreateMap<VirtualEthernetCardDistributedVirtualPortBackingInfo, VmodlTypes.VirtualEthernetCardDistributedVirtualPortBackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceBackingInfo, VmodlTypes.VirtualDeviceBackingInfo>();
        cfg.CreateMap<VirtualCdrom, VmodlTypes.VirtualCdrom>(MemberList.Destination).IncludeBase<VirtualDevice, VmodlTypes.VirtualDevice>(); 
        cfg.CreateMap<VirtualDeviceRemoteDeviceBackingInfo, VmodlTypes.VirtualDeviceRemoteDeviceBackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceBackingInfo, VmodlTypes.VirtualDeviceBackingInfo>();
        cfg.CreateMap<VirtualCdromRemotePassthroughBackingInfo, VmodlTypes.VirtualCdromRemotePassthroughBackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceRemoteDeviceBackingInfo, VmodlTypes.VirtualDeviceRemoteDeviceBackingInfo>();
        cfg.CreateMap<VirtualDeviceDeviceBackingInfo, VmodlTypes.VirtualDeviceDeviceBackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceBackingInfo, VmodlTypes.VirtualDeviceBackingInfo>();
        cfg.CreateMap<VirtualEthernetCardNetworkBackingInfo, VmodlTypes.VirtualEthernetCardNetworkBackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceDeviceBackingInfo, VmodlTypes.VirtualDeviceDeviceBackingInfo>();
        cfg.CreateMap<VirtualFloppy, VmodlTypes.VirtualFloppy>(MemberList.Destination).IncludeBase<VirtualDevice, VmodlTypes.VirtualDevice>();
        cfg.CreateMap<VirtualFloppyRemoteDeviceBackingInfo, VmodlTypes.VirtualFloppyRemoteDeviceBackingInfo>(MemberList.Destination).IncludeBase<VirtualDeviceRemoteDeviceBackingInfo, VmodlTypes.VirtualDeviceRemoteDeviceBackingInfo>();
        cfg.CreateMap<VirtualPCNet32, VmodlTypes.VirtualPCNet32>(MemberList.Destination).IncludeBase<VirtualEthernetCard, VmodlTypes.VirtualEthernetCard>();
        cfg.CreateMap<VirtualSriovEthernetCard, VmodlTypes.VirtualSriovEthernetCard>(MemberList.Destination).IncludeBase<VirtualEthernetCard, VmodlTypes.VirtualEthernetCard>();
        // Concrete model reference type, mapped member by member. It is separate from the
        // interface map above, which only unwraps VSphereManagedObjectReference.
        cfg.CreateMap<ManagedObjectReference, VmodlTypes.ManagedObjectReference>(MemberList.Destination);
        cfg.CreateMap<VirtualMachineFileLayoutEx, VmodlTypes.VirtualMachineFileLayoutEx>(MemberList.Destination);
        // Base file-attribute map. The POSIX variant includes it, so a member typed as
        // GuestFileAttributes holding POSIX attributes keeps its subtype.
        cfg.CreateMap<GuestFileAttributes, VmodlTypes.GuestFileAttributes>();
        cfg.CreateMap<GuestPosixFileAttributes, VmodlTypes.GuestPosixFileAttributes>().IncludeBase<GuestFileAttributes, VmodlTypes.GuestFileAttributes>();
        cfg.CreateMap<DatastoreHostMount, VmodlTypes.DatastoreHostMount>(MemberList.Destination);
        cfg.CreateMap<DatastoreSummary, VmodlTypes.DatastoreSummary>(MemberList.Destination);
        cfg.CreateMap<PerfCounterInfo, VmodlTypes.PerfCounterInfo>(MemberList.Destination);
        cfg.CreateMap<PerfQuerySpec, VmodlTypes.PerfQuerySpec>(MemberList.Destination);
        // Base performance-result map. PerfEntityMetric includes it, just as PerfMetricIntSeries
        // includes PerfMetricSeries below.
        cfg.CreateMap<PerfEntityMetricBase, VmodlTypes.PerfEntityMetricBase>();
        cfg.CreateMap<PerfEntityMetric, VmodlTypes.PerfEntityMetric>(MemberList.Destination).IncludeBase<PerfEntityMetricBase, VmodlTypes.PerfEntityMetricBase>();
        cfg.CreateMap<PerfInterval, VmodlTypes.PerfInterval>(MemberList.Destination);
        cfg.CreateMap<PerfMetricSeries, VmodlTypes.PerfMetricSeries>(MemberList.Destination);
        cfg.CreateMap<PerfMetricIntSeries, VmodlTypes.PerfMetricIntSeries>(MemberList.Destination).IncludeBase<PerfMetricSeries, VmodlTypes.PerfMetricSeries>();
        cfg.CreateMap<PerfProviderSummary, VmodlTypes.PerfProviderSummary>(MemberList.Destination);
        cfg.CreateMap<LocalizedMethodFault, VmodlTypes.LocalizedMethodFault>(MemberList.Destination);
        cfg.CreateMap<LocalizableMessage, VmodlTypes.LocalizableMessage>(MemberList.Destination);
        // Task maps convert task state, reason and fault details back into Vim25Api objects, using
        // the fault and message maps registered just above.
        cfg.CreateMap<TaskInfo, VmodlTypes.TaskInfo>(MemberList.Destination);
        cfg.CreateMap<TaskInfoState, VmodlTypes.TaskInfoState>(MemberList.Destination);
        cfg.CreateMap<TaskReason, VmodlTypes.TaskReason>(MemberList.Destination);

      });

      try
      {
        // Validation runs before the mapper is created. A configuration error therefore appears
        // here, during the first Mapper read, rather than in the middle of a later Map call.
        MapperConfigurations.AssertConfigurationIsValid();
        // Assigned only after validation succeeds, so the Mapper getter never returns a mapper
        // built from an invalid configuration.
        mapper = MapperConfigurations.CreateMapper();
      }
      catch (Exception e)
      {
        // Writes the exception message to the vSphere diagnostics tracer before passing the
        // exception on.
        VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), e, "Exception caught in auto mapper: {0}.", e.Message);
        // A bare throw keeps the original stack trace for the caller that read Mapper.
        throw;
      }
    }
  }
}
