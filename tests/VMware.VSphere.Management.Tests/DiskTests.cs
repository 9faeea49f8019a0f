/*
 * Tests the disk operations of lab.Vms on VMs built in the in-memory vCenter: reading disk
 * details, finding and removing placeholder disks, matching protected disks, changing disk UUIDs,
 * creating replica disks and moving them to a master target, and querying changed areas. Each test
 * builds VMs through lab.VCenter, reads them as contract views with lab.View, runs the operation,
 * then reads a fresh view or the vCenter's file map to see its effect. The helpers pull file names
 * and UUIDs out of backings and gather FindDiskDetails' out parameters into one tuple.
 */
using System.Collections.Generic;
using System.Linq;
using VMware.Interfaces.Contracts;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.ExceptionHandling;
using Xunit;

namespace VMware.VSphere.Management.Tests
{
    public class DiskTests
    {
        private const string Uuid1 = "6000c290-0000-0000-0000-000000000001", Uuid3 = "6000c290-0000-0000-0000-000000000003";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own Lab with no VMs
        /// carried over.
        /// </summary>
        private readonly Lab lab = new Lab();

        /// <summary>
        /// The cast throws InvalidCastException when a disk has no file backing.
        /// </summary>
        private static string FileOf(VirtualDisk disk) => ((VirtualDeviceFileBackingInfo)disk.Backing).FileName;

        /// <summary>
        /// Works only on flat version 2 backings; any other backing throws on the cast.
        /// </summary>
        private static string UuidOf(VirtualDisk disk) => ((VirtualDiskFlatVer2BackingInfo)disk.Backing).Uuid;

        /// <summary>
        /// Reads a new view on each call, so it sees changes made by the operation under test.
        /// </summary>
        private List<VirtualDisk> Disks(string vm) => lab.View(vm).Config.Hardware.Device.OfType<VirtualDisk>().ToList();

        /// <summary>
        /// Every VM from this helper is placed on lab.Host.
        /// </summary>
        private Vim25Api.InMemoryVCenter.Vm Vm(string name) => lab.VCenter.AddVm(lab.Host, name);

        private (int Ide, int Floppy, bool Rdm, string Cluster, List<DiskData> Disks) Details(string vm, params string[] protectedUuids)
        {
            lab.Vms.FindDiskDetails(lab.View(vm), protectedUuids.ToList(), out int ide, out int floppy, out bool rdm, out string cluster, out var disks);
            return (ide, floppy, rdm, cluster, disks);
        }

        [Fact]
        public void RemoveDummyDiskDeletesThePlaceholdersOfTheirOwnSlotsOnly()
        {
            var mt = Vm("mt");
            mt.AddDisk(1024, fileName: "[datastore1] mt/mt.vmdk");
            mt.AddDisk(1024, fileName: "[datastore1] mt/DummyDisk_01.vmdk");
            mt.AddDisk(1024, fileName: "[datastore1] mt/DummyDisk_05.vmdk");
            mt.AddDisk(1024, mt.AddSataController(0), "[datastore1] mt/DummyDisk_40.vmdk");
            var view = lab.View("mt");
            var dummies = new[] { "[datastore1] mt/DummyDisk_01.vmdk", "[datastore1] mt/DummyDisk_40.vmdk" };
            // Only DummyDisk_01 and DummyDisk_40 are expected: DummyDisk_05 stays, so the name
            // alone doesn't mark a placeholder, and DummyDisk_40 is found on the SATA controller
            // too.
            Assert.Equal(dummies, lab.Vms.GetDummyDiskInfo(view).Select(FileOf));

            lab.Vms.RemoveDummyDisk(view);
            // The second call runs on a refreshed view with no placeholders left; one reconfigure
            // in all shows it then changes nothing.
            lab.Vms.UpdateVmView(view);
            lab.Vms.RemoveDummyDisk(view);

            Assert.Equal(1, ReconfigureTests.Reconfigures(lab, view));
            Assert.Equal(new[] { "[datastore1] mt/mt.vmdk", "[datastore1] mt/DummyDisk_05.vmdk" }, Disks("mt").Select(FileOf));
            // The placeholder files are removed from the datastore's file map, not just detached.
            Assert.DoesNotContain(lab.VCenter.Files.Keys, dummies.Contains);
        }

        [Fact]
        public void FindDiskDetailsDescribesEachDisk()
        {
            var server = Vm("vm1");
            server.AddDisk(16 * 1024 * 1024, thin: true, uuid: Uuid1);
            // The second disk lands on SATA controller 0, reported as slot "4:0" and type "sata",
            // and gets the next file name, vm1_1.vmdk.
            server.AddDisk(2048, server.AddSataController(0), diskMode: "independent_nonpersistent");
            server.AddCdrom();
            // After the snapshot the disks are still reported by their base file names.
            server.TakeSnapshot("s1");

            var details = Details("vm1");

            Assert.Equal((1, 1, false, "no"), (details.Ide, details.Floppy, details.Rdm, details.Cluster));
            var scsi = details.Disks[0];
            Assert.Equal(("[datastore1] vm1/vm1.vmdk", 16L * 1024 * 1024, "Hard disk 1", 0, "0:0", "scsi"), (scsi.DiskName, scsi.DiskSize, scsi.DiskLabel, scsi.UnitNumber, scsi.ScsiVmx, scsi.IdeOrScsi));
            Assert.Equal(("VirtualLsiLogicController", "noSharing", DiskSizeType.VMDK, "persistent", Uuid1), (scsi.ControllerType, scsi.ControllerMode, scsi.DiskSizeType, scsi.DiskType, scsi.DiskUuid));
            // The thin first disk gives provisioning Enabled; the thick SATA disk below gives
            // Disabled.
            Assert.Equal((DiskProvisioningPolicy.Enabled, DiskScrubbingPolicy.None), (scsi.DiskProvisioningPolicy, scsi.DiskScrubbingPolicy));
            var sata = details.Disks[1];
            Assert.Equal(("[datastore1] vm1/vm1_1.vmdk", "4:0", "sata", "VirtualAHCIController"), (sata.DiskName, sata.ScsiVmx, sata.IdeOrScsi, sata.ControllerType));
            // DiskType keeps the disk's own mode, independent_nonpersistent, while
            // IndependentPersistent reads independent_persistent.
            Assert.Equal(("independent_nonpersistent", "independent_persistent", DiskProvisioningPolicy.Disabled), (sata.DiskType, sata.IndependentPersistent, sata.DiskProvisioningPolicy));
        }

        [Theory]
        [InlineData(true, "yes", "[datastore1] vm1/quorum.vmdk")]
        [InlineData(false, "no", "[datastore1] shared/quorum.vmdk")]
        public void AProtectedDiskOnASharedBusMakesTheVmACluster(bool isProtected, string cluster, string name)
        {
            var server = Vm("vm1");
            server.AddDisk(1024);
            server.AddDisk(1024, server.AddScsiController(1, sharing: Vim25Api.VirtualSCSISharing.physicalSharing), "[datastore1] shared/quorum.vmdk", Uuid3);

            // disks[1] is on a physicalSharing bus, so it is a cluster disk in both rows; the VM
            // becomes a cluster only when that disk's UUID, Uuid3, is listed as protected, and it
            // is then reported under the VM's own folder as vm1/quorum.vmdk.
            var (_, _, _, isCluster, disks) = isProtected ? Details("vm1", Uuid3) : Details("vm1");

            Assert.Equal(cluster, isCluster);
            Assert.Equal(("yes", name, "1:0", "physicalSharing"), (disks[1].ClusterDisk, disks[1].DiskName, disks[1].ScsiVmx, disks[1].ControllerMode));
            Assert.Equal(("no", "[datastore1] vm1/vm1.vmdk"), (disks[0].ClusterDisk, disks[0].DiskName));
        }

        [Theory]
        [InlineData("physicalMode", "0200000000600a0b80001")]
        [InlineData("virtualMode", Uuid3)]
        public void ARawMappingIsReportedWithTheUuidOfItsMode(string mode, string uuid)
        {
            var server = Vm("vm1");
            server.AddDisk(1024);
            server.Config.hardware.device.OfType<Vim25Api.VirtualDisk>().Single().backing = new Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo
            {
                fileName = "[datastore1] vm1/vm1.vmdk", compatibilityMode = mode, diskMode = "independent_persistent", lunUuid = "0200000000600a0b80001", uuid = Uuid3,
            };

            var (_, _, rdm, _, disks) = Details("vm1");
            var disk = disks.Single();

            Assert.True(rdm);
            // For physicalMode the reported UUID is the backing's lunUuid and for virtualMode the
            // backing's uuid; DiskType carries the compatibility mode and IndependentPersistent
            // the disk mode.
            Assert.Equal((DiskSizeType.RDM, "Mapped RAW LUN", mode, "independent_persistent", uuid), (disk.DiskSizeType, disk.DiskMode, disk.DiskType, disk.IndependentPersistent, disk.DiskUuid));
        }

        [Theory]
        [InlineData("[other] vm1/vm1.vmdk", Uuid1, null, null, "datastore1")]
        [InlineData("[other] vm1/data.vmdk", "6000c290-0000-0000-0000-0000000000ff", null, null, null)]
        [InlineData("[other] vm1/vm1_BrimeDor_NC_3.vmdk", null, null, null, "datastore1")]
        [InlineData("[other] vm1.vmdk", null, "vm1", null, "datastore1")]
        [InlineData("[other] dr/vm1/data.vmdk", null, null, "52ab", "datastore1")]
        public void CompareVmdkFindsTheProtectedDisk(string diskName, string uuid, string drFolder, string vSanFolder, string selected)
        {
            var server = Vm("vm1");
            server.AddDisk(1024, uuid: Uuid1);
            // The rows match by UUID (first), find nothing for an unknown UUID with a name lacking
            // the vSAN folder (second), drop the _BrimeDor_NC_3 suffix (third), use the DR folder
            // vm1 for a file at the datastore root (fourth), and use the vSAN folder 52ab that
            // this disk's name carries (last).
            server.AddDisk(1024, fileName: "[datastore1] 52ab . data.vmdk");
            server.TakeSnapshot("s1");
            var disks = new List<DiskInfo> { new DiskInfo { disk_name = diskName, target_disk_uuid = uuid } };

            Assert.Equal(selected != null, lab.Vms.CompareVmdk(disks, lab.View("vm1"), drFolder, vSanFolder));
            // On a match datastore_selected is set to datastore1, the VM disk's datastore, not the
            // [other] in the protected name; with no match it stays null.
            Assert.Equal(selected, disks[0].datastore_selected);
        }

        [Fact]
        public void CompareVmdkIsFalseWhenOnlySomeProtectedDisksArePresent()
        {
            Vm("vm1").AddDisk(1024, uuid: Uuid1);
            var disks = new List<DiskInfo> { new DiskInfo { disk_name = "[other] vm1/vm1.vmdk" }, new DiskInfo { disk_name = "[other] vm1/gone.vmdk" } };

            // Every protected disk must be found: vm1.vmdk is, gone.vmdk isn't, so the result is
            // false.
            Assert.False(lab.Vms.CompareVmdk(disks, lab.View("vm1"), null, null));
        }

        [Fact]
        public void UpdateDiskUuidsSetsTheNewUuidsOnAPoweredOffVm()
        {
            var server = Vm("vm1").SetPowerState(Vim25Api.VirtualMachinePowerState.poweredOn);
            server.AddDisk(1024, uuid: Uuid1);
            server.AddDisk(1024, uuid: Uuid3);
            // The key is Uuid1 in the vSphere spaced form; the uppercase new UUID is expected back
            // in lowercase, and Uuid3, not in the map, keeps its value.
            var map = new Dictionary<string, string> { ["60 00 c2 90 00 00 00 00-00 00 00 00 00 00 00 01"] = "6000C29A-1111-2222-3333-444455556666" };
            Assert.Equal(nameof(VMwareClientException.VmMustBePoweredOff), Assert.Throws<VMwareClientException>(() => lab.Vms.UpdateDiskUuids(lab.View("vm1"), map)).ErrorCode);
            server.SetPowerState(Vim25Api.VirtualMachinePowerState.poweredOff);
            // A new view is read after the power-off so the call sees the poweredOff state.
            var vm = lab.View("vm1");

            lab.Vms.UpdateDiskUuids(vm, map);

            Assert.Equal(new[] { "6000c29a-1111-2222-3333-444455556666", Uuid3 }, vm.Config.Hardware.Device.OfType<VirtualDisk>().Select(UuidOf));
        }

        [Fact]
        public void ReplicaDisksAreCreatedOnTheVmThenMovedToTheMasterTarget()
        {
            lab.VCenter.AddDatastore(lab.Datacenter, "datastore2");
            var source = Vm("src");
            source.AddDisk(4096, thin: true);
            // This disk's file shares the name src.vmdk with the first disk, which is on
            // datastore1.
            source.AddDisk(2048, source.AddScsiController(1, "ParaVirtualSCSIController"), "[datastore2] src/src.vmdk");
            source.AddDisk(1024, source.AddSataController(0));
            var sourceDisks = Details("src").Disks;
            Vm("src-dr");
            Vm("mt").AddDisk(1024);
            var vm = lab.View("src-dr");
            var mt = lab.View("mt");
            // Every replica goes to datastore2, the datastore named here, under the target VM's
            // folder src-dr.
            var info = new VmConfigureDiskInfo { datastore_name = "datastore2", disks = sourceDisks };

            lab.Vms.ConfigureDisks(info, vm, mt, false, out var created);
            // The second call, on a fresh view that already holds the replicas, is expected to add
            // nothing: one reconfigure in all.
            lab.Vms.ConfigureDisks(info, lab.View("src-dr"), mt, false, out _);

            Assert.Equal(1, ReconfigureTests.Reconfigures(lab, vm));
            var replicas = Disks("src-dr");
            // Two source disks are named src.vmdk: the second gets the suffix that CompareVmdk drops.
            Assert.Equal(new[] { "[datastore2] src-dr/src.vmdk", "[datastore2] src-dr/src_BrimeDor_NC_1.vmdk", "[datastore2] src-dr/src_1.vmdk" }, replicas.Select(FileOf));
            var replicaDisks = Details("src-dr").Disks;
            // Each replica keeps its source disk's slot, controller type, size and provisioning,
            // so the PVSCSI and SATA disks get matching controllers.
            Assert.Equal(sourceDisks.Select(d => (d.ScsiVmx, d.ControllerType, d.DiskSize, d.DiskProvisioningPolicy)), replicaDisks.Select(d => (d.ScsiVmx, d.ControllerType, d.DiskSize, d.DiskProvisioningPolicy)));
            // created is keyed by the source disk names in source order; each value holds the
            // replica's file name and new UUID.
            Assert.Equal(sourceDisks.Select(d => d.DiskName), created.Keys);
            Assert.Equal(replicas.Select(d => (FileOf(d), UuidOf(d))), created.Values.Select(c => (c.disk_name, c.disk_uuid)));

            lab.Vms.AttachReplicaDisksToMasterTarget(new CreatedVmInfo { vm_name = "src-dr", created_disks = created }, lab.View("src-dr"), mt);

            Assert.Empty(Disks("src-dr"));
            // mt's own disk stays first; the three replicas are expected at slots 1000:1 to
            // 1000:3, whatever controller they had on the source, all in independent_persistent
            // mode.
            var attached = Disks("mt").Skip(1).ToList();
            Assert.Equal(created.Values.Select(c => (c.disk_name, c.disk_uuid)), attached.Select(d => (FileOf(d), UuidOf(d))));
            Assert.Equal(new[] { "1000:1", "1000:2", "1000:3" }, attached.Select(ReconfigureTests.Slot));
            Assert.All(attached, d => Assert.Equal("independent_persistent", ((VirtualDiskFlatVer2BackingInfo)d.Backing).DiskMode));
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData(Uuid1, Uuid3)]
        public void RemoveUnprotectedDisksDetachesTheOthers(string uuid1, string uuid3)
        {
            var server = Vm("vm1");
            server.AddDisk(1024, uuid: Uuid1);
            server.AddDisk(1024, uuid: "6000c290-0000-0000-0000-000000000002");
            server.AddDisk(1024, uuid: Uuid3);
            server.TakeSnapshot("s1");
            // In the null-UUID row both entries must match by name, the second after dropping
            // _BrimeDor_NC_1 from vm1_2; in the other row both match by UUID.
            var protectedDisks = new List<DiskInfo>
            {
                new DiskInfo { disk_name = "[other] vm1/vm1.vmdk", target_disk_uuid = uuid1 },
                new DiskInfo { disk_name = "[other] vm1/vm1_2_BrimeDor_NC_1.vmdk", target_disk_uuid = uuid3 },
            };

            lab.Vms.RemoveUnprotectedDisks(protectedDisks, lab.View("vm1"));

            Assert.Equal(new[] { Uuid1, Uuid3 }, Disks("vm1").Select(UuidOf));
            // The unprotected middle disk, vm1_1.vmdk, is detached but its file stays on the
            // datastore.
            Assert.True(lab.VCenter.Files.ContainsKey("[datastore1] vm1/vm1_1.vmdk"));
        }

        [Fact]
        public void QueryChangedDiskAreasGivesTheAreasWrittenSinceTheChangeId()
        {
            var server = Vm("vm1").SetChangeTracking();
            int disk = server.AddDisk(1024);
            // The two epoch-2 areas touch, as 65536 + 4096 = 69632, so they are expected merged
            // into one area of 4096 + 8192 = 12288 bytes from 65536.
            server.AddChangedArea(disk, 0, 4096, "epoch-1").AddChangedArea(disk, 65536, 4096, "epoch-2").AddChangedArea(disk, 69632, 8192, "epoch-2");
            server.TakeSnapshot("backup");
            var vm = lab.View("vm1");

            // The change id "*" asks for every area; "epoch-1" asks for areas written after that
            // id, which leaves only the epoch-2 ones.
            var all = vm.QueryChangedDiskAreas(vm.Snapshot.CurrentSnapshot, disk, 0, "*");
            var since = vm.QueryChangedDiskAreas(vm.Snapshot.CurrentSnapshot, disk, 0, "epoch-1");

            Assert.Equal(new[] { (0L, 4096L), (65536L, 12288L) }, all.ChangedArea.Select(a => (a.Start, a.Length)));
            Assert.Equal(new[] { (65536L, 12288L) }, since.ChangedArea.Select(a => (a.Start, a.Length)));
            // Length covers the whole disk: the disk added with 1024 reports 1024 * 1024 =
            // 1048576.
            Assert.Equal(1024L * 1024, since.Length);
        }
    }
}
