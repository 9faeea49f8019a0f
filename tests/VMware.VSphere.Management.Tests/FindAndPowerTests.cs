/*
 * Tests the lookup of VMs and datacenters, power on and off, hardware upgrade, registration,
 * destroy and unregister against an in-memory vCenter that each test builds in the constructor.
 * Tests change the inventory through the lab's Vm objects and then call the operations under test
 * through lab.Vms and lab.Datacenters. Views are snapshots, so a test calls UpdateVmView before it
 * reads state the lab changed. Failures are checked by the ErrorCode of VMwareClientException or
 * by the raw server fault type. The only state shared across tests is the static
 * MachineBootTimeout, and the boot test restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Vim25Api;
using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Common;
using VMware.VSphere.Management.Operations;
using Xunit;
using PowerState = VMware.Interfaces.Contracts.Generated.VirtualMachinePowerState;
using TaskState = VMware.Interfaces.Contracts.Generated.TaskInfoState;

namespace VMware.VSphere.Management.Tests
{
    /// <summary>Jobs 1, 2, 3 and 17: finding VMs and datacenters, power, and the VM view actions.</summary>
    public class FindAndPowerTests
    {
        /// <summary>
        /// Both VMs named "vm1" sit at this same .vmx path in different datacenters, so a lookup by
        /// path can only tell them apart by its datacenter.
        /// </summary>
        private const string Vm1Path = "[datastore1] vm1/vm1.vmx";
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts from its
        /// own fresh inventory.
        /// </summary>
        private readonly Lab lab = new Lab();
        /// <summary>
        /// vm1 in DC1 and remoteVm in DC2 share a name and a path, and the tests compare their
        /// MoRef values to see which one a lookup returned.
        /// </summary>
        private readonly InMemoryVCenter.Vm vm1, remoteVm;
        /// <summary>
        /// Kept so the duplicate-VM test can put a second "dup" into this folder.
        /// </summary>
        private readonly ManagedObjectReference team;

        // DC1: vm1 ("uuid-1") and, in folder "team", vm2 ("uuid-3"). DC2, in folder "remote" under the
        // root, on host esx2: another vm1 at the same .vmx path ("uuid-2") and, in vApp "app", app1 ("uuid-4").
        public FindAndPowerTests()
        {
            vm1 = lab.VCenter.AddVm(lab.Host, "vm1", "uuid-1");
            team = lab.VCenter.AddFolder(lab.Datacenter.VmFolder, "team");
            lab.VCenter.AddVm(lab.Host, "vm2", "uuid-3", folder: team);
            // DC2 sits under a folder rather than directly under the root folder, so listing all
            // datacenters has to descend into folders.
            var esx2 = lab.VCenter.AddHost(lab.VCenter.AddDatacenter("DC2", lab.VCenter.AddFolder(lab.Content.rootFolder, "remote")), "esx2");
            remoteVm = lab.VCenter.AddVm(esx2, "vm1", "uuid-2");
            // app1 belongs to a vApp, so its view has only a parentVApp and no parent folder, and
            // finding its datacenter takes that other path.
            lab.VCenter.AddVm(esx2, "app1", "uuid-4", pool: lab.VCenter.AddVApp(esx2, "app"));
        }

        private IDatacenter Dc(string name) => lab.Datacenters.GetDataCenterView(name);

        /// <summary>
        /// Names are sorted, so the assertions do not depend on the order in which tasks ran or
        /// were listed.
        /// </summary>
        private List<string> TaskNames(IVirtualMachine view, params TaskState[] states) =>
            lab.Vms.EnumerateTasks(view, states.ToList()).Select(t => t.Name).OrderBy(n => n).ToList();

        [Fact]
        public void FindsVmsByInstanceUuidNameAndPathWithinTheirDatacenterAndRefreshesAView()
        {
            // "uuid-2" exists only once, so a lookup by instance UUID spans every datacenter and
            // finds the DC2 VM.
            var byUuid = lab.Vms.GetVmViewByInstanceUuid("uuid-2");
            Assert.Equal(remoteVm.Ref.Value, byUuid.MoRef.Value);
            Assert.Equal(Vm1Path, byUuid.Summary.Config.VmPathName);
            // The same name "vm1" resolves to a different VM in each datacenter.
            Assert.Equal(vm1.Ref.Value, lab.Vms.GetVmViewByNameInDatacenter("vm1", Dc("DC1")).MoRef.Value);
            Assert.Equal(remoteVm.Ref.Value, lab.Vms.GetVmViewByNameInDatacenter("vm1", Dc("DC2")).MoRef.Value);
            Assert.Equal(vm1.Ref.Value, lab.Vms.GetVmViewByVmPathNameInDatacenter(Vm1Path, Dc("DC1")).MoRef.Value);
            Assert.Equal(remoteVm.Ref.Value, lab.Vms.GetVmViewByVmPathNameInDatacenter(Vm1Path, Dc("DC2")).MoRef.Value);
            // The unscoped listing returns all four VMs, including the one in folder "team" and
            // the one in the vApp.
            Assert.Equal(new[] { "app1", "vm1", "vm1", "vm2" }, lab.Vms.GetVmViewsByProps().Select(v => v.Name).OrderBy(n => n));

            var view = lab.View("vm1");
            // The view was read before this change, so it only shows poweredOn once UpdateVmView
            // re-reads it.
            vm1.SetPowerState(VirtualMachinePowerState.poweredOn);
            lab.Vms.UpdateVmView(view);
            Assert.Equal(PowerState.poweredOn, view.Summary.Runtime.PowerState);
        }

        /// <summary>
        /// Each not-found row uses a key that does exist, but in the other datacenter. For example,
        /// "vm2" is in DC1 but is looked up in DC2, so the datacenter scope is what makes these
        /// lookups fail.
        /// </summary>
        [Theory]
        [InlineData("uuid", "uuid-9", "DC1", "VirtualMachineNotFound")]
        [InlineData("uuid", "uuid-dup", "DC1", "MultipleVirtualMachinesFound")]
        [InlineData("name", "vm2", "DC2", "VirtualMachineNotFoundInDatacenter")]
        [InlineData("name", "dup", "DC1", "MultipleVirtualMachinesFoundInDataCenter")]
        [InlineData("path", "[datastore1] vm2/vm2.vmx", "DC2", "VirtualMachineWithPathNameNotFoundInDatacenter")]
        [InlineData("path", "[datastore1] dup/dup.vmx", "DC1", "MultipleVirtualMachinesWithPathNameFoundInDataCenter")]
        public void FindingNoVmOrSeveralIsAnError(string by, string key, string datacenter, string error)
        {
            // Two VMs named "dup", one of them in folder "team", share an instance UUID and a .vmx path.
            lab.VCenter.AddVm(lab.Host, "dup", "uuid-dup");
            // Both "dup" VMs are in DC1, one in the VM folder and one in "team". Name and path
            // lookups therefore see two matches in one datacenter.
            lab.VCenter.AddVm(lab.Host, "dup", "uuid-dup", folder: team);

            // Any value of by other than "uuid" or "name" falls through to the path lookup.
            var ex = Assert.Throws<VMwareClientException>(() =>
                by == "uuid" ? lab.Vms.GetVmViewByInstanceUuid(key)
                : by == "name" ? lab.Vms.GetVmViewByNameInDatacenter(key, Dc(datacenter))
                : lab.Vms.GetVmViewByVmPathNameInDatacenter(key, Dc(datacenter)));
            Assert.Equal(error, ex.ErrorCode);
        }

        [Fact]
        public void ListsDatacentersAlsoInsideFoldersAndFindsOneByNameIgnoringCase()
        {
            Assert.Equal(new[] { "DC1", "DC2" }, lab.Datacenters.GetDataCenterViewsByProps().Select(d => d.Name).OrderBy(n => n));
            // "dc2" finds "DC2", so the lookup ignores case.
            Assert.Equal("DC2", Dc("dc2").Name);
            Assert.Equal("DataCenterNotFound", Assert.Throws<VMwareClientException>(() => Dc("DC3")).ErrorCode);
        }

        [Theory]
        [InlineData("uuid-3", "DC1")] // in folder "team"
        [InlineData("uuid-4", "DC2")] // in a vApp: no parent, only parentVApp
        public void FindsTheDatacenterOfAVm(string instanceUuid, string datacenter)
        {
            var view = lab.Vms.GetVmViewByInstanceUuid(instanceUuid);
            Assert.Equal(Dc(datacenter).MoRef.Value, lab.Datacenters.GetDatacenterFromVmView(view).MoRef.Value);
        }

        [Fact]
        public void PowerOnAnswersAPendingQuestionWithItsDefaultChoiceAndLeavesARunningVmAlone()
        {
            // The question's default choice is 2. PowerOn answers with that default, and the
            // answer is recorded as the string "2".
            vm1.SetQuestion("msg.uuid.altered", "Was the VM moved or copied?", 2, "Cancel", "I moved it", "I copied it");
            var view = lab.View("vm1");
            lab.Vms.PowerOn(view);
            Assert.Equal("2", vm1.Answer);

            lab.Vms.UpdateVmView(view);
            Assert.Equal(PowerState.poweredOn, view.Summary.Runtime.PowerState);
            // A second PowerOn on a VM that is already running starts no second task, so only one
            // successful PowerOnVM_Task is listed.
            lab.Vms.PowerOn(view);
            Assert.Equal(new[] { "PowerOnVM_Task" }, TaskNames(view, TaskState.Success));
        }

        [Theory]
        [InlineData("template", "CannotPowerOnVmMarkedAsTemplate")]
        [InlineData("host in maintenance", "CannotPowerOnVmInCurrentState")]
        [InlineData("already on, stale view", "CannotPowerOnVmInvalidPowerState")]
        [InlineData("unregistered", "CannotPowerOnVm")]
        [InlineData("no .vmx file", "PowerOnFailedOnVmDueToFileNotFound")]
        public void PowerOnMapsTheServersFaults(string layout, string error)
        {
            // The view is read before the layout changes. In the "already on, stale view" case the
            // view therefore still says poweredOff while the server has the VM on.
            var view = lab.View("vm1");
            switch (layout)
            {
                case "template": vm1.SetTemplate(); break;
                case "host in maintenance": lab.Host.InMaintenanceMode = true; break;
                case "already on, stale view": vm1.SetPowerState(VirtualMachinePowerState.poweredOn); break;
                case "unregistered": lab.VCenter.UnregisterVM(vm1.Ref); break;
                // The default branch covers the "no .vmx file" row by deleting vm1's .vmx from the
                // lab's file store.
                default: lab.VCenter.Files.Remove(Vm1Path); break;
            }

            Assert.Equal(error, Assert.Throws<VMwareClientException>(() => lab.Vms.PowerOn(view)).ErrorCode);
        }

        [Theory]
        [InlineData(VirtualMachineToolsStatus.toolsOk, false, new string[0])]
        [InlineData(VirtualMachineToolsStatus.toolsOk, true, new[] { "PowerOffVM_Task" })]
        [InlineData(VirtualMachineToolsStatus.toolsNotInstalled, false, new[] { "PowerOffVM_Task" })]
        public void PowerOffShutsTheGuestDownWhenToolsAreOkUnlessForced(VirtualMachineToolsStatus tools, bool force, string[] tasks)
        {
            vm1.SetTools(tools).SetPowerState(VirtualMachinePowerState.poweredOn);
            var view = lab.View("vm1");
            lab.Vms.PowerOff(view, TimeSpan.FromMinutes(1), force);

            lab.Vms.UpdateVmView(view);
            Assert.Equal(PowerState.poweredOff, view.Summary.Runtime.PowerState);
            Assert.Equal(tasks, TaskNames(view));
        }

        [Fact]
        public void OnOffMachinePowersTheVmOnThenOff()
        {
            var view = lab.View("vm1");
            lab.Vms.OnOffMachine(view);

            lab.Vms.UpdateVmView(view);
            Assert.Equal(PowerState.poweredOff, view.Summary.Runtime.PowerState);
            // The order is alphabetical because TaskNames sorts. It does not mean the power-off
            // ran first.
            Assert.Equal(new[] { "PowerOffVM_Task", "PowerOnVM_Task" }, TaskNames(view, TaskState.Success));
        }

        [Fact]
        public void WaitForMachineBootedReturnsOnceTheGuestReportsAHostNameAndOtherwiseTimesOut()
        {
            // The timeout is static, so zeroing it makes the failing wait throw at once, and the
            // finally block must put it back for other tests.
            var bootTimeout = VirtualMachineOperations.MachineBootTimeout;
            VirtualMachineOperations.MachineBootTimeout = TimeSpan.Zero;
            try
            {
                vm1.SetTools(VirtualMachineToolsStatus.toolsOk).SetGuestHostName("vm1.corp").SetPowerState(VirtualMachinePowerState.poweredOn);
                // The VM is on with tools OK and a guest host name, so the wait returns.
                lab.Vms.WaitForMachineBooted("uuid-1");

                vm1.SetPowerState(VirtualMachinePowerState.poweredOff);
                // Once the VM is off, the wait finds no booted guest and throws TimeoutException.
                Assert.Throws<TimeoutException>(() => lab.Vms.WaitForMachineBooted("uuid-1"));
            }
            finally
            {
                VirtualMachineOperations.MachineBootTimeout = bootTimeout;
            }
        }

        [Fact]
        public void UpgradeVmRaisesTheHardwareVersionAndTakesAlreadyUpgradedAsSuccess()
        {
            var view = lab.View("vm1");
            lab.Vms.UpgradeVm(view);
            // The second upgrade finds the VM already at the new version. Its task ends in error,
            // yet UpgradeVm does not throw, and exactly one UpgradeVM_Task is listed in the Error
            // state.
            lab.Vms.UpgradeVm(view);

            lab.Vms.UpdateVmView(view);
            Assert.Equal("vmx-19", view.Config.Version);
            Assert.Equal(new[] { "UpgradeVM_Task" }, TaskNames(view, TaskState.Error));
        }

        [Fact]
        public void MountToolsInstallerReachesTheServerAndItsFaultComesBackAsVimException()
        {
            var view = lab.View("vm1");
            // While vm1 is off, the server's InvalidState fault reaches the caller wrapped in a
            // VimException, not mapped to an error code.
            Assert.IsType<InvalidState>(Assert.Throws<VimException>(() => view.MountToolsInstaller()).MethodFault);

            vm1.SetPowerState(VirtualMachinePowerState.poweredOn);
            view.MountToolsInstaller();
            Assert.True(vm1.ToolsInstallerMounted);
        }

        [Fact]
        public void RegisterVmMapsTheFaultThatEndsItsTask()
        {
            var view = lab.View("vm1");
            // Reads the given properties of a managed object straight from the lab, unwrapping the
            // model reference to its internal MoRef, so real pool and host views can be built for
            // RegisterVm.
            ObjectContent Read(IManagedObjectReference moRef, string[] properties) => VSphereUtilities.GetEntityViewByProperties(((Models.VSphereManagedObjectReference)moRef).InternalMoRef, properties, lab.VCenter, lab.Content);
            var pool = new Models.ResourcePoolView(lab.VCenter, lab.Content, Read(view.ResourcePool, Models.ResourcePoolView.ResourcePoolProperties));
            new Models.ResourcePoolView(lab.VCenter, lab.Content, Read(view.ResourcePool, Models.ResourcePoolView.ResourcePoolProperties));
            Assert.Equal(3, Models.ResourcePoolView.ResourcePoolProperties.Length);
            // The host view is built from the host the VM runs on.
            var host = new Models.HostSystemView(lab.VCenter, lab.Content, Read(view.Summary.Runtime.Host, Models.HostSystemView.HostProperties));

            // vm1 is registered at that path already: the task ends in AlreadyExists.
            Assert.Equal(nameof(VMwareClientException.AlreadyExists), Assert.Throws<VMwareClientException>(() => lab.Vms.RegisterVm("copy", Vm1Path, Dc("DC1").VmFolder, pool, host)).ErrorCode);
        }

        [Fact]
        public void DestroyRemovesAPoweredOffVmWithItsFilesAndUnregisterVmTakesItOutOfTheInventory()
        {
            // vm3 gets a disk and a snapshot, so the file check below covers more than the .vmx.
            var vm3 = lab.VCenter.AddVm(lab.Host, "vm3");
            vm3.AddDisk(1024);
            vm3.TakeSnapshot("s1");
            lab.View("vm3").Destroy();
            // After Destroy, the name lookup in DC1 fails and no file under "vm3/" remains.
            Assert.Equal("VirtualMachineNotFoundInDatacenter", Assert.Throws<VMwareClientException>(() => lab.View("vm3")).ErrorCode);
            Assert.DoesNotContain(lab.VCenter.Files.Keys, f => f.Contains("vm3/"));

            vm1.SetPowerState(VirtualMachinePowerState.poweredOn);
            // Destroying a running VM surfaces the server's InvalidPowerState fault unmapped, and
            // the VM and its .vmx stay in place.
            Assert.Throws<FaultException<InvalidPowerState>>(() => lab.View("vm1").Destroy());
            Assert.Equal(vm1.Ref.Value, lab.View("vm1").MoRef.Value);
            Assert.True(lab.VCenter.Files.ContainsKey(Vm1Path));

            var view = lab.View("vm2");
            // UnregisterVM removes vm2 from the inventory but leaves its .vmx. The stale view's
            // Destroy then fails with ManagedObjectNotFound.
            view.UnregisterVM();
            Assert.Equal("VirtualMachineNotFoundInDatacenter", Assert.Throws<VMwareClientException>(() => lab.View("vm2")).ErrorCode);
            Assert.True(lab.VCenter.Files.ContainsKey("[datastore1] vm2/vm2.vmx"));
            Assert.Throws<FaultException<ManagedObjectNotFound>>(() => view.Destroy());
        }
    }
}
