/*
 * Covers taking, listing, reverting, removing, consolidating and merging snapshots on a VM that
 * the constructor creates with one disk. Tests either seed snapshots directly on the server-side
 * Vm or take them through the library. They then refresh the view with UpdateVmView and compare
 * the tree, as a string from Shape, and the disk chain, from the layout. Tasks are checked through
 * the name and state in their TaskInfo.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.Operations;
using Xunit;

namespace VMware.VSphere.Management.Tests
{
    public class SnapshotTests
    {
        private readonly Lab lab = new Lab();
        private readonly Vim25Api.InMemoryVCenter.Vm vm;

        public SnapshotTests()
        {
            vm = lab.VCenter.AddVm(lab.Host, "vm1");
            vm.AddDisk(1024 * 1024);
        }

        [Fact]
        public void CreateSnapshot_NestsEachSnapshotUnderTheCurrentOne()
        {
            var view = lab.View("vm1");
            var task = lab.Vms.CreateSnapshot(view, "s1", "first", false, false);
            lab.Vms.CreateSnapshot(view, "s2", "second", false, false);

            // The view was read before either snapshot, so it must be refreshed before its tree is
            // read.
            lab.Vms.UpdateVmView(view);
            // s2 lands under s1 because taking s1 made it the current snapshot.
            Assert.Equal("s1(s2)", Shape(view.Snapshot.RootSnapshotList));
            var info = lab.Vms.GetTaskInfo(task);
            Assert.Equal(TaskInfoState.Success, info.State);
            Assert.Equal("CreateSnapshot_Task", info.Name);
            Assert.Equal(view.Snapshot.CurrentSnapshot.Value, lab.Vms.GetSnapshotInfo(view, "s2").Single().Snapshot.Value);
        }

        [Fact]
        public void CreateSnapshot_WithACancelledTokenStillTakesTheSnapshot()
        {
            // The token is already cancelled, yet the task is expected to finish with Success and
            // leave the snapshot in place.
            var task = lab.Vms.CreateSnapshot(lab.View("vm1"), "s1", "", false, false, new CancellationToken(true));

            Assert.Equal(TaskInfoState.Success, lab.Vms.GetTaskInfo(task).State);
            Assert.Equal("s1", Shape(lab.View("vm1").Snapshot.RootSnapshotList));
        }

        [Fact]
        public void CreateSnapshot_PastTheVmsLimitFailsAtOnceWithoutRetry()
        {
            // With a limit of 1 and one snapshot already taken, the create must fail with
            // SnapshotFault and the count-exceeded message. Exactly one error task is recorded, so
            // there was no retry, and the tree is unchanged.
            vm.SetExtraConfig("snapshot.maxSnapshots", "1").TakeSnapshot("s1");
            var view = lab.View("vm1");

            var ex = Assert.Throws<VimException>(() => lab.Vms.CreateSnapshot(view, "s2", "", false, false));

            Assert.IsType<Vim25Api.SnapshotFault>(ex.MethodFault);
            Assert.Equal(VMwareConstants.VmSnapshotCountExceededErrorMessage, ex.Message);
            Assert.Single(lab.Vms.EnumerateTasks(view, new List<TaskInfoState> { TaskInfoState.Error }));
            Assert.Equal("s1", Shape(lab.View("vm1").Snapshot.RootSnapshotList));
        }

        [Fact]
        public void EnumerateSnapshots_FlattensTheTree_AndGetSnapshotInfoFindsANameAtAnyDepth()
        {
            Assert.Empty(lab.Vms.EnumerateSnapshots(lab.View("vm1")));
            Assert.Empty(lab.Vms.GetSnapshotInfo(lab.View("vm1"), "a"));
            vm.TakeSnapshot("a");
            vm.TakeSnapshot("b");
            // The name "a" is taken twice, giving the chain a, b, a.
            vm.TakeSnapshot("a");
            var view = lab.View("vm1");

            // The tree is flattened in order from root to leaf. Both snapshots named "a" are
            // found, with ids 1 and 3 following creation order.
            Assert.Equal(new[] { "a", "b", "a" }, lab.Vms.EnumerateSnapshots(view).Select(s => s.Name));
            Assert.Equal(new[] { 1, 3 }, lab.Vms.GetSnapshotInfo(view, "a").Select(s => s.Id));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RevertSnapshot_RestoresTheConfigAndBranchesTheTree(bool suppressPowerOn)
        {
            // s1 is taken powered on, with memory. The hardware then changes to 2 CPUs and 4096 MB
            // before s2 is taken.
            vm.SetPowerState(Vim25Api.VirtualMachinePowerState.poweredOn).TakeSnapshot("s1", memory: true);
            vm.SetHardware(2, 4096).TakeSnapshot("s2");
            var view = lab.View("vm1");

            lab.Vms.RevertSnapshot(view, lab.Vms.GetSnapshotInfo(view, "s1").Single(), suppressPowerOn);
            // After the revert, s1 is current, so s3 becomes a sibling of s2 under s1.
            lab.Vms.CreateSnapshot(view, "s3", "", false, false);

            lab.Vms.UpdateVmView(view);
            Assert.Equal("s1(s2,s3)", Shape(view.Snapshot.RootSnapshotList));
            // The revert must restore s1's memory size of 1024 MB, undoing the 4096 set before s2.
            Assert.Equal(1024, view.Summary.Config.MemorySizeMB);
            // Reverting to a memory snapshot of a powered-on VM leaves it powered on unless
            // power-on is suppressed.
            Assert.Equal(!suppressPowerOn, view.Summary.Runtime.PowerState == VirtualMachinePowerState.poweredOn);
        }

        [Theory]
        [InlineData(false, "s1(s3)", 3)]
        [InlineData(true, "s1", 2)]
        public void RemoveSnapshot_DropsItOrItsSubtreeAndConsolidatesTheDisk(bool removeChildren, string shape, int diskFiles)
        {
            vm.TakeSnapshot("s1");
            vm.TakeSnapshot("s2");
            vm.TakeSnapshot("s3");
            var view = lab.View("vm1");

            // Removing s2 alone leaves s1(s3) and 3 disk files. Removing it with its children
            // leaves only s1 and 2 files.
            lab.Vms.RemoveSnapshot(view, lab.Vms.GetSnapshotInfo(view, "s2").Single(), removeChildren, true);

            lab.Vms.UpdateVmView(view);
            Assert.Equal(shape, Shape(view.Snapshot.RootSnapshotList));
            Assert.Equal(diskFiles, view.Layout.Disk.Single().DiskFile.Length);
        }

        [Fact]
        public void RemoveSnapshot_WithoutConsolidationLeavesTheDeltaForConsolidateVMDisksAsync()
        {
            vm.TakeSnapshot("s1");
            vm.TakeSnapshot("s2");
            var view = lab.View("vm1");
            // Without consolidation, s2 leaves the tree but its delta stays, so there are still 3
            // disk files. ConsolidateVMDisksAsync then brings them down to 2.
            lab.Vms.RemoveSnapshot(view, lab.Vms.GetSnapshotInfo(view, "s2").Single(), false, false);
            lab.Vms.UpdateVmView(view);
            Assert.Equal("s1", Shape(view.Snapshot.RootSnapshotList));
            Assert.Equal(3, view.Layout.Disk.Single().DiskFile.Length);

            var task = lab.Vms.ConsolidateVMDisksAsync(view);

            var info = lab.Vms.GetTaskInfo(task);
            Assert.Equal(TaskInfoState.Success, info.State);
            Assert.Equal("ConsolidateVMDisks_Task", info.Name);
            lab.Vms.UpdateVmView(view);
            Assert.Equal(2, view.Layout.Disk.Single().DiskFile.Length);
        }

        [Fact]
        public void MergeSnapShots_RemovesAllAndConsolidatesIntoTheBaseDisk()
        {
            vm.TakeSnapshot("s1");
            vm.TakeSnapshot("s2");
            var view = lab.View("vm1");

            lab.Vms.MergeSnapShots(view);

            lab.Vms.UpdateVmView(view);
            // After a merge, Snapshot is null rather than an empty tree, and the chain holds only
            // the base disk.
            Assert.Null(view.Snapshot);
            Assert.Equal(new[] { "[datastore1] vm1/vm1.vmdk" }, view.Layout.Disk.Single().DiskFile);
            Assert.Equal("[datastore1] vm1/vm1.vmdk", DiskFile(view.Config));
        }

        [Fact]
        public void GetVmSnapshotFromMoRef_ReadsTheSnapshotsOwnConfig()
        {
            vm.TakeSnapshot("s1");
            var view = lab.View("vm1");
            var snapshots = new VirtualMachineSnapshotOperations(lab.VCenter, lab.Content);

            var snapshot = snapshots.GetVmSnapshotFromMoRef(view.Snapshot.CurrentSnapshot);

            // The snapshot's own config still points at the base disk, while the VM's current
            // config points at the delta file the snapshot created.
            Assert.Equal("[datastore1] vm1/vm1.vmdk", DiskFile(snapshot.Config));
            Assert.Equal("[datastore1] vm1/vm1-000001.vmdk", DiskFile(view.Config));
        }

        private static string DiskFile(VirtualMachineConfigInfo config) =>
            ((VirtualDeviceFileBackingInfo)config.Hardware.Device.OfType<VirtualDisk>().Single().Backing).FileName;

        /// <summary>
        /// Joins sibling names with commas and puts children in parentheses. For example, s1 with
        /// children s2 and s3 gives "s1(s2,s3)", and a null or empty child list gives just the
        /// name.
        /// </summary>
        private static string Shape(VirtualMachineSnapshotTree[] trees) =>
            string.Join(",", trees.Select(t => t.Name + (t.ChildSnapshotList?.Length > 0 ? "(" + Shape(t.ChildSnapshotList) + ")" : string.Empty)));
    }
}
