/*
 * Exercises the reconfiguration side of VirtualMachineOperations. This covers applying config and
 * device specs, mapping task errors to VMwareClientException codes, extra-config and guest-id
 * changes, a full UpdateVm from VmUpdateInfo, controller specs and device removal. Each test seeds
 * VMs on the server side of its own Lab, calls the library, and reads the outcome back through a
 * fresh view. Reconfigures counts finished ReconfigVM_Task tasks, so tests can assert when the
 * library skips a reconfigure that would change nothing. Slot and Devices turn device placement
 * into comparable strings.
 */
using System.Collections.Generic;
using System.Linq;
using VMware.Interfaces.Contracts;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Models;
using Xunit;

namespace VMware.VSphere.Management.Tests
{
    public class ReconfigureTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own Lab
        /// and inventory.
        /// </summary>
        private readonly Lab lab = new Lab();

        /// <summary>
        /// Counts both succeeded and failed reconfigure tasks on the VM, so a failed attempt still
        /// counts as a call.
        /// </summary>
        internal static int Reconfigures(Lab lab, IVirtualMachine vm) => lab.Vms.EnumerateTasks(vm, new List<TaskInfoState> { TaskInfoState.Success, TaskInfoState.Error }).Count(t => t.Name == "ReconfigVM_Task");

        /// <summary>
        /// Formats a device's placement as controller key and unit number, for example a CD-ROM on
        /// controller 201 unit 0 becomes "201:0".
        /// </summary>
        internal static string Slot(VirtualDevice d) => d.ControllerKey + ":" + d.UnitNumber;

        private Vim25Api.InMemoryVCenter.Vm Vm(string name) => lab.VCenter.AddVm(lab.Host, name);

        /// <summary>
        /// Reads a new view on each call, so it reflects changes made after earlier views were
        /// taken.
        /// </summary>
        private VirtualDevice[] Devices(string vm) => lab.View(vm).Config.Hardware.Device;

        /// <summary>
        /// Returns the error code of the VMwareClientException the call throws. The test fails if
        /// the call throws nothing or a different exception type.
        /// </summary>
        private static string Code(System.Action call) => Assert.Throws<VMwareClientException>(call).ErrorCode;

        [Fact]
        public void ReconfigureVmAppliesTheSpecAndTheDeviceList()
        {
            Vm("vm1");
            var vm = lab.View("vm1");

            lab.Vms.ReconfigureVm(vm, new VirtualMachineConfigSpec { MemoryMB = 4096, NumCPUs = 2 });
            // CreateCdRomDeviceSpec(2) yields two CD-ROM add specs, which are then applied in a
            // separate reconfigure from the memory and CPU change.
            lab.Vms.ReconfigureVm(vm, lab.Vms.CreateCdRomDeviceSpec(2).ToList());

            Assert.Equal((4096, 2), (lab.View("vm1").Summary.Config.MemorySizeMB, lab.View("vm1").Summary.Config.NumCpu));
            // The code's slot order: secondary master first, then primary master.
            Assert.Equal(new[] { "201:0", "200:0" }, Devices("vm1").OfType<VirtualCdrom>().Select(Slot));
        }

        [Theory]
        [InlineData("[datastore1] vm1/vm1.vmdk", true, nameof(VMwareClientException.FileAlreadyExists))]
        [InlineData("[datastore1] vm1/gone.vmdk", false, nameof(VMwareClientException.InvalidDeviceBacking))]
        public void ReconfigureVmMapsTheTaskErrors(string file, bool create, string errorCode)
        {
            // The VM already has one disk. The failing add must leave that disk as the only one.
            Vm("vm1").AddDisk(1024);
            var disk = new VirtualDisk { Key = -1, ControllerKey = 1000, CapacityInKB = 1024, Backing = new VirtualDiskFlatVer2BackingInfo { FileName = file, DiskMode = "persistent" } };
            // In the create row, the new file path equals the existing disk's path, giving
            // FileAlreadyExists. Without a file operation, a path to a file that does not exist
            // gives InvalidDeviceBacking.
            var add = new VirtualDeviceConfigSpec { Operation = VirtualDeviceConfigSpecOperation.add, FileOperation = create ? VirtualDeviceConfigSpecFileOperation.create : (VirtualDeviceConfigSpecFileOperation?)null, Device = disk };

            Assert.Equal(errorCode, Code(() => lab.Vms.ReconfigureVm(lab.View("vm1"), new List<VirtualDeviceConfigSpec> { add })));
            Assert.Single(Devices("vm1").OfType<VirtualDisk>());
        }

        [Fact]
        public void ReconfigureWithoutTheConfigPrivilegeIsInsufficientPermissions()
        {
            Vm("vm1");
            // The role holds the memory config privilege but none for CPU. The memory change goes
            // through, the CPU change maps to InSufficientPermissions, and the VM keeps 2048 MB
            // and 1 CPU.
            lab.VCenter.AddRole(10, "Operator", "VirtualMachine.Interact.PowerOn", "VirtualMachine.Config.Memory");
            lab.VCenter.AddPermission(lab.Datacenter.Ref, "admin", 10);
            var vm = lab.View("vm1");

            lab.Vms.ReconfigureVm(vm, new VirtualMachineConfigSpec { MemoryMB = 2048 });
            Assert.Equal(nameof(VMwareClientException.InSufficientPermissions), Code(() => lab.Vms.ReconfigureVm(vm, new VirtualMachineConfigSpec { NumCPUs = 4 })));

            Assert.Equal((2048, 1), (lab.View("vm1").Summary.Config.MemorySizeMB, lab.View("vm1").Summary.Config.NumCpu));
        }

        [Fact]
        public void SetVmExtraConfigParamSetsTheOptionUnlessItMatchesIgnoringCase()
        {
            Vm("vm1");
            var vm = lab.View("vm1");

            // First call: the key is absent, so the value is set (reconfigure 1). The refresh lets
            // the view hold TRUE. "true" then matches ignoring case and is skipped, and "false"
            // differs and is set (reconfigure 2).
            lab.Vms.SetVmExtraConfigParam(vm, "disk.EnableUUID", "TRUE");
            lab.Vms.UpdateVmView(vm);
            lab.Vms.SetVmExtraConfigParam(vm, "disk.enableuuid", "true");
            lab.Vms.SetVmExtraConfigParam(vm, "disk.enableuuid", "false");

            Assert.Equal(2, Reconfigures(lab, vm));
            Assert.Equal("false", lab.View("vm1").Config.ExtraConfig.Single(o => o.Key.ToLower() == "disk.enableuuid").Value);
        }

        [Fact]
        public void CheckGuestOsFullNameSetsAnotherGuestIdOnly()
        {
            Vm("vm1").SetGuestOs("centos7_64Guest");
            var vm = lab.View("vm1");

            // This id differs from the current one only in case, so nothing is sent. The rhel8 id
            // differs, giving exactly one reconfigure, after which the server reports that id's
            // full name.
            lab.Vms.CheckGuestOsFullName(vm, "CentOS7_64Guest");
            lab.Vms.CheckGuestOsFullName(vm, "rhel8_64Guest");

            Assert.Equal(1, Reconfigures(lab, vm));
            Assert.Equal("Red Hat Enterprise Linux 8 (64-bit)", lab.View("vm1").Summary.Config.GuestFullName);
        }

        [Fact]
        public void UpdateVmAppliesTheSourceSettings()
        {
            var server = Vm("vm1");
            // Log and snapshot folders start elsewhere, and UpdateVm is expected to point both at
            // the VM's own folder, "[datastore1] vm1/".
            server.VmFiles.logDirectory = server.VmFiles.snapshotDirectory = "[datastore1] old/";
            // Numbers arrive as strings. diskenableuuid "yes" is expected to end up as
            // disk.enableuuid = "true" in extra config.
            var source = new VmUpdateInfo
            {
                display_name = "web01", memsize = "4096", cpucount = "4", numCoresPerSocket = "2", ide_count = "1", floppy_device_count = 1, diskenableuuid = "yes",
                nic_info = new List<NicInfo>
                {
                    new NicInfo { adapter_type = "VirtualE1000e", address_type = "manual", mac_address = "00:50:56:aa:00:01", network_label = "VM Network" },
                    new NicInfo { adapter_type = "VirtualVmxnet3", address_type = "manual", mac_address = "00:50:56:aa:00:02", network_label = "DPG-Web" },
                },
            };
            // The port group name "dpg-web" differs from the NIC label "DPG-Web" only in case, yet
            // the second NIC gets distributed port backing. "VM Network" matches no port group and
            // keeps network backing.
            var portGroups = new List<DistributedVirtualPortgroupInfoEx> { new DistributedVirtualPortgroupInfoEx { PortgroupKey = "dvportgroup-7", PortgroupName = "dpg-web", SwitchUuid = "50 2a" } };

            lab.Vms.UpdateVm(lab.View("vm1"), source, true, portGroups);

            // The view is found under the new name because display_name renames the VM.
            var vm = lab.View("web01");
            Assert.Equal((4096, 4, 2), (vm.Summary.Config.MemorySizeMB, vm.Summary.Config.NumCpu, server.Config.hardware.numCoresPerSocket));
            Assert.Equal(("[datastore1] vm1/", "[datastore1] vm1/"), (server.VmFiles.logDirectory, server.VmFiles.snapshotDirectory));
            Assert.Equal("true", vm.Config.ExtraConfig.Single(o => o.Key == "disk.enableuuid").Value);
            // ide_count 1 yields one CD-ROM at 201:0, and floppy_device_count 1 yields one floppy
            // at 400:0.
            Assert.Equal("201:0", Slot(vm.Config.Hardware.Device.OfType<VirtualCdrom>().Single()));
            Assert.Equal("400:0", Slot(vm.Config.Hardware.Device.OfType<VirtualFloppy>().Single()));
            var nics = vm.Config.Hardware.Device.OfType<VirtualEthernetCard>().ToList();
            Assert.Equal(new[] { "VirtualE1000e:00:50:56:aa:00:01:manual", "VirtualVmxnet3:00:50:56:aa:00:02:manual" }, nics.Select(n => $"{n.GetType().Name}:{n.MacAddress}:{n.AddressType}"));
            Assert.Equal("VM Network", ((VirtualEthernetCardNetworkBackingInfo)nics[0].Backing).DeviceName);
            var port = ((VirtualEthernetCardDistributedVirtualPortBackingInfo)nics[1].Backing).Port;
            Assert.Equal(("dvportgroup-7", "50 2a"), (port.PortgroupKey, port.SwitchUuid));
        }

        [Theory]
        [InlineData("5.0", true, 2, true)]
        [InlineData("4.1", false, 1, false)]
        public void UpdateVmSendsCoresPerSocketFromApi5AndPortGroupsOnlyToAVCenter(string apiVersion, bool isItvCenter, int cores, bool portBacked)
        {
            // API 5.0 with the VirtualCenter flag set gives 2 cores per socket and distributed
            // port backing. API 4.1 without it leaves cores per socket at 1 and keeps network
            // backing.
            var older = new Lab(apiVersion);
            var server = older.VCenter.AddVm(older.Host, "vm1");
            // ide_count "0" keeps CD-ROMs out, so the single NIC is the only ethernet device
            // checked.
            var source = new VmUpdateInfo { cpucount = "4", numCoresPerSocket = "2", ide_count = "0", nic_info = new List<NicInfo> { new NicInfo { adapter_type = "VirtualVmxnet3", network_label = "dpg-web" } } };

            older.Vms.UpdateVm(older.View("vm1"), source, isItvCenter, new List<DistributedVirtualPortgroupInfoEx> { new DistributedVirtualPortgroupInfoEx { PortgroupKey = "dvportgroup-7", PortgroupName = "dpg-web" } });

            Assert.Equal((4, cores), (older.View("vm1").Summary.Config.NumCpu, server.Config.hardware.numCoresPerSocket));
            Assert.Equal(portBacked, older.View("vm1").Config.Hardware.Device.OfType<VirtualEthernetCard>().Single().Backing is VirtualEthernetCardDistributedVirtualPortBackingInfo);
        }

        [Theory]
        [InlineData("VirtualLsiLogicSASController")]
        [InlineData("VirtualLsiLogicController")]
        [InlineData("VirtualBusLogicController")]
        [InlineData("ParaVirtualSCSIController")]
        [InlineData("VirtualSCSIController")]
        [InlineData("VirtualAHCIController")]
        [InlineData("VirtualSATAController")]
        public void ControllerSpecsAddAControllerOfTheirType(string type)
        {
            Vm("vm1");
            // Names containing SATA or AHCI go through the SATA builder, and every other name goes
            // through the SCSI builder. Both place the controller on bus 2 with key -50.
            bool sata = type.Contains("SATA") || type.Contains("AHCI");
            var spec = sata ? lab.Vms.NewSATAControllerSpec(2, type, -50) : lab.Vms.NewSCSIControllerSpec(2, VirtualSCSISharing.physicalSharing, type, -50);

            lab.Vms.ReconfigureVm(lab.View("vm1"), new List<VirtualDeviceConfigSpec> { spec });

            var added = Devices("vm1").OfType<VirtualController>().Single(c => c.BusNumber == 2);
            Assert.Equal(type, added.GetType().Name);
            // Only SCSI controllers carry SharedBus. The as-cast gives null for SATA ones,
            // matching the null expected in that case.
            Assert.Equal(sata ? (VirtualSCSISharing?)null : VirtualSCSISharing.physicalSharing, (added as VirtualSCSIController)?.SharedBus);
        }

        [Fact]
        public void UnknownControllerTypesAreRejected()
        {
            // Each builder rejects a type name from the other family with its own error code,
            // before any call reaches the server.
            Assert.Equal(nameof(VMwareClientException.UnexpectedScsiControllerType), Code(() => lab.Vms.NewSCSIControllerSpec(1, VirtualSCSISharing.noSharing, "VirtualAHCIController", 1001)));
            Assert.Equal(nameof(VMwareClientException.UnexpectedSataControllerType), Code(() => lab.Vms.NewSATAControllerSpec(0, "VirtualLsiLogicController", 15000)));
        }

        [Fact]
        public void AddSCSIControllersToVMAddsTheMissingOnesOfTheVmsTypeOnce()
        {
            // vm1 gets a paravirtual controller on bus 2 next to its bus-0 controller, while vm2's
            // extra controller keeps the default type, so only vm1 is expected to have mixed
            // types.
            Vm("vm1").AddScsiController(2, "ParaVirtualSCSIController");
            Vm("vm2").AddScsiController(1);
            var vm = lab.View("vm1");
            Assert.Equal((true, false), (lab.Vms.IsVmHavingDifferentControllerTypes(vm), lab.Vms.IsVmHavingDifferentControllerTypes(lab.View("vm2"))));
            // The expected name is the bus-0 controller's type, not the paravirtual one on bus 2.
            Assert.Equal("VirtualLsiLogicController", lab.Vms.GetVmScsiControllerName(vm));

            // The first call fills buses 1 and 3 with paravirtual controllers. After the refresh,
            // the second call finds nothing missing, so only one reconfigure runs.
            lab.Vms.AddSCSIControllersToVM(vm);
            lab.Vms.UpdateVmView(vm);
            lab.Vms.AddSCSIControllersToVM(vm);

            Assert.Equal(1, Reconfigures(lab, vm));
            var controllers = Devices("vm1").OfType<VirtualSCSIController>().OrderBy(c => c.BusNumber).Select(c => c.BusNumber + ":" + c.GetType().Name);
            Assert.Equal(new[] { "0:VirtualLsiLogicController", "1:ParaVirtualSCSIController", "2:ParaVirtualSCSIController", "3:ParaVirtualSCSIController" }, controllers);
        }

        [Fact]
        public void AddSCSIControllersToVMAddsNoneToAnOlderVmThatHasMoreThanItNeeds()
        {
            var server = Vm("vm1");
            // A vmx-04 VM with three NICs and controllers on buses 0, 1 and 2 must get no
            // reconfigure and keep its three controllers.
            server.Config.version = "vmx-04";
            server.AddNic("VM Network", "00:50:56:00:00:01");
            server.AddNic("VM Network", "00:50:56:00:00:02");
            server.AddNic("VM Network", "00:50:56:00:00:03");
            server.AddScsiController(1);
            server.AddScsiController(2);
            var vm = lab.View("vm1");

            lab.Vms.AddSCSIControllersToVM(vm);

            Assert.Equal(0, Reconfigures(lab, vm));
            Assert.Equal(3, Devices("vm1").OfType<VirtualSCSIController>().Count());
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void RemoveDevicesRemovesDrivesAndAdaptersUnlessTheVmIsKept(bool usingExistingVm, int nicsLeft)
        {
            var server = Vm("vm1");
            server.AddCdrom();
            server.AddCdrom(201);
            server.AddFloppy();
            server.AddNic("VM Network", "00:50:56:00:00:01");
            server.AddDisk(1024);
            var vm = lab.View("vm1");

            // Both rows remove the two CD-ROMs and the floppy in a single reconfigure, and the
            // disk stays. The NIC is removed only when usingExistingVm is false. Controllers are
            // left out of the comparison.
            lab.Vms.RemoveDevices(vm, usingExistingVm);

            Assert.Equal(1, Reconfigures(lab, vm));
            Assert.Equal(new[] { "VirtualDisk" }.Concat(Enumerable.Repeat("VirtualVmxnet3", nicsLeft)).OrderBy(n => n), Devices("vm1").Where(d => !(d is VirtualController)).Select(d => d.GetType().Name).OrderBy(n => n));
        }
    }
}
