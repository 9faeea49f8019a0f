/*
 * Checks the two AutoMapper mappers between the Vim25Api proxy types, whose members are lower
 * camel case fields, and the generated contract types, whose members are Pascal case properties.
 * VMwareAutoMapperProfile maps proxy to contract and VMwareReverseMapperProfile maps contract to
 * proxy, each reached through its static Mapper member. The device tests pass base-typed
 * collections holding derived devices, so they check that each element and its nested backing keep
 * their concrete type. The enum theory checks each TaskInfoState value in both directions.
 */
using System.Linq;
using Xunit;
using Contract = VMware.Interfaces.Contracts.Generated;

namespace VMware.VSphere.Management.Tests
{
    public class AutoMapperProfileTests
    {
        [Fact]
        public void BothProfilesHaveAValidConfiguration()
        {
            // Mapper builds the configuration and asserts it is valid on first access.
            Assert.NotNull(VMwareAutoMapperProfile.Mapper);
            Assert.NotNull(VMwareReverseMapperProfile.Mapper);
        }

        [Fact]
        public void ForwardProfileMapsDevicesWithTheirRuntimeTypes()
        {
            // The array's element type is the base VirtualDevice, so the mapper has to choose a
            // derived map per element from its runtime type; Assert.IsType below checks the exact
            // type, so mapping to the plain base type would fail.
            var devices = new Vim25Api.VirtualDevice[]
            {
                new Vim25Api.VirtualLsiLogicController
                {
                    // The controller lists the disk by its key 2000 and the disk names the
                    // controller by key 1000; both keys are checked after mapping.
                    key = 1000, busNumber = 0, device = new[] { 2000 }, sharedBus = Vim25Api.VirtualSCSISharing.physicalSharing,
                    scsiCtlrUnitNumber = 7, deviceInfo = new Vim25Api.Description { label = "SCSI controller 0" },
                },
                new Vim25Api.VirtualDisk
                {
                    key = 2000, controllerKey = 1000, unitNumber = 0, capacityInKB = 1024, capacityInBytes = 1048576,
                    vDiskId = new Vim25Api.ID { id = "disk-1" },
                    backing = new Vim25Api.VirtualDiskFlatVer2BackingInfo
                    {
                        fileName = "[ds1] vm/vm.vmdk", diskMode = "persistent", uuid = "6000C29a",
                        thinProvisioned = true, thinProvisionedSpecified = true, eagerlyScrub = false, eagerlyScrubSpecified = true,
                    },
                },
            };

            // Element order must hold: index 0 is expected to be the controller and index 1 the
            // disk.
            var mapped = VMwareAutoMapperProfile.Mapper.Map<Contract.VirtualDevice[]>(devices);

            var controller = Assert.IsType<Contract.VirtualLsiLogicController>(mapped[0]);
            Assert.Equal(new[] { 2000 }, controller.Device);
            Assert.Equal(Contract.VirtualSCSISharing.physicalSharing, controller.SharedBus);
            Assert.Equal(7, controller.ScsiCtlrUnitNumber);
            Assert.Equal("SCSI controller 0", controller.DeviceInfo.Label);
            var disk = Assert.IsType<Contract.VirtualDisk>(mapped[1]);
            Assert.Equal((2000, 1000, 0, 1024L, 1048576L, "disk-1"), (disk.Key, disk.ControllerKey, disk.UnitNumber, disk.CapacityInKB, disk.CapacityInBytes, disk.VDiskId.Id));
            var backing = Assert.IsType<Contract.VirtualDiskFlatVer2BackingInfo>(disk.Backing);
            Assert.Equal(("[ds1] vm/vm.vmdk", "persistent", "6000C29a"), (backing.FileName, backing.DiskMode, backing.Uuid));
            // The Specified flags must travel with their values: EagerlyScrub is false yet
            // EagerlyScrubSpecified stays true, which is how a false that was set differs from a
            // value never set.
            Assert.Equal((true, true, false, true), (backing.ThinProvisioned, backing.ThinProvisionedSpecified, backing.EagerlyScrub, backing.EagerlyScrubSpecified));
        }

        [Fact]
        public void ReverseProfileMapsADeviceChangeBackWithItsRuntimeTypes()
        {
            // Only NumCPUs and the device changes are set, so the other nullable fields, such as
            // MemoryMB, are expected to come back null rather than 0.
            var spec = new Contract.VirtualMachineConfigSpec
            {
                NumCPUs = 2,
                DeviceChange = new[]
                {
                    new Contract.VirtualDeviceConfigSpec
                    {
                        // The added controller has the negative key -100, as vSphere uses for
                        // devices not yet created, and the reverse map must keep the sign.
                        Operation = Contract.VirtualDeviceConfigSpecOperation.add,
                        Device = new Contract.ParaVirtualSCSIController { Key = -100, BusNumber = 1, ControllerKey = 100, SharedBus = Contract.VirtualSCSISharing.noSharing },
                    },
                    new Contract.VirtualDeviceConfigSpec
                    {
                        Operation = Contract.VirtualDeviceConfigSpecOperation.remove,
                        FileOperation = Contract.VirtualDeviceConfigSpecFileOperation.destroy,
                        Device = new Contract.VirtualDisk
                        {
                            Key = 2001, ControllerKey = 1000, UnitNumber = 1, CapacityInKB = 2048,
                            Backing = new Contract.VirtualDiskFlatVer2BackingInfo { FileName = "[ds1] vm/vm_1.vmdk", DiskMode = "independent_persistent", EagerlyScrub = true, EagerlyScrubSpecified = true },
                        },
                    },
                },
            };

            var mapped = VMwareReverseMapperProfile.Mapper.Map<Vim25Api.VirtualMachineConfigSpec>(spec);

            Assert.Equal(2, mapped.numCPUs);
            Assert.Null(mapped.memoryMB);
            var add = mapped.deviceChange[0];
            // The add change set no FileOperation, so the proxy's nullable fileOperation must be
            // null, not the enum's first value; the cast gives the tuple's null element a type so
            // both tuples match.
            Assert.Equal((Vim25Api.VirtualDeviceConfigSpecOperation.add, (Vim25Api.VirtualDeviceConfigSpecFileOperation?)null), (add.operation, add.fileOperation));
            var controller = Assert.IsType<Vim25Api.ParaVirtualSCSIController>(add.device);
            Assert.Equal((-100, 1, 100), (controller.key, controller.busNumber, controller.controllerKey));
            var remove = mapped.deviceChange[1];
            // .Value throws if fileOperation is null, so this line also fails if destroy was lost.
            Assert.Equal((Vim25Api.VirtualDeviceConfigSpecOperation.remove, Vim25Api.VirtualDeviceConfigSpecFileOperation.destroy), (remove.operation, remove.fileOperation.Value));
            var disk = Assert.IsType<Vim25Api.VirtualDisk>(remove.device);
            Assert.Equal((2001, 1000, 1, 2048L), (disk.key, disk.controllerKey, disk.unitNumber, disk.capacityInKB));
            var backing = Assert.IsType<Vim25Api.VirtualDiskFlatVer2BackingInfo>(disk.backing);
            // ThinProvisioned was never set on the contract backing, so thinProvisionedSpecified
            // is expected false, while the explicitly set EagerlyScrub pair arrives as true, true.
            Assert.Equal(("[ds1] vm/vm_1.vmdk", "independent_persistent", true, true, false), (backing.fileName, backing.diskMode, backing.eagerlyScrub, backing.eagerlyScrubSpecified, backing.thinProvisionedSpecified));
        }

        /// <summary>
        /// Each row pairs values whose names differ only in case; the test maps the pair one way
        /// with each mapper.
        /// </summary>
        [Theory]
        [InlineData(Vim25Api.TaskInfoState.queued, Contract.TaskInfoState.Queued)]
        [InlineData(Vim25Api.TaskInfoState.running, Contract.TaskInfoState.Running)]
        [InlineData(Vim25Api.TaskInfoState.success, Contract.TaskInfoState.Success)]
        [InlineData(Vim25Api.TaskInfoState.error, Contract.TaskInfoState.Error)]
        public void TaskInfoStateMapsBothWays(Vim25Api.TaskInfoState vimState, Contract.TaskInfoState contractState)
        {
            Assert.Equal(contractState, VMwareAutoMapperProfile.Mapper.Map<Contract.TaskInfoState>(vimState));
            Assert.Equal(vimState, VMwareReverseMapperProfile.Mapper.Map<Vim25Api.TaskInfoState>(contractState));
        }
    }
}
