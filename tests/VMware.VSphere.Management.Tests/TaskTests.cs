using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Vim25Api;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Models;
using VMware.VSphere.Management.Operations;
using Xunit;
using TaskState = VMware.Interfaces.Contracts.Generated.TaskInfoState;

namespace VMware.VSphere.Management.Tests
{
    /// <summary>Job 11: reading, enumerating and describing tasks.</summary>
    public class TaskTests
    {
        private readonly Lab lab = new Lab();
        private readonly InMemoryVCenter.Vm vm1;
        private readonly IVirtualMachine view;

        // vm1 has 55 consolidations and two upgrades (the second fails: AlreadyUpgraded); vm2, in a
        // folder of DC1, has one consolidation, and so has a VM of DC2.
        public TaskTests()
        {
            vm1 = lab.VCenter.AddVm(lab.Host, "vm1");
            var vm2 = lab.VCenter.AddVm(lab.Host, "vm2", folder: lab.VCenter.AddFolder(lab.Datacenter.VmFolder, "team"));
            var remote = lab.VCenter.AddVm(lab.VCenter.AddHost(lab.VCenter.AddDatacenter("DC2"), "esx2"), "vm3");
            for (int i = 0; i < 55; i++)
            {
                lab.VCenter.ConsolidateVMDisks_Task(vm1.Ref);
            }

            lab.VCenter.UpgradeVM_Task(vm1.Ref, null);
            lab.VCenter.UpgradeVM_Task(vm1.Ref, null);
            lab.VCenter.ConsolidateVMDisks_Task(vm2.Ref);
            lab.VCenter.ConsolidateVMDisks_Task(remote.Ref);
            view = lab.View("vm1");
        }

        [Fact]
        public void GetTaskInfoReadsTheTaskWithTheDescriptionSetOnIt()
        {
            var task = lab.Vms.ConsolidateVMDisksAsync(view);
            var info = lab.Vms.GetTaskInfo(task);
            Assert.Equal(("ConsolidateVMDisks_Task", TaskState.Success, vm1.Ref.Value, "vm1"), (info.Name, info.State, info.Entity.Value, info.EntityName));
            Assert.Equal(string.Empty, lab.Datacenters.GetTaskInfoDescription(info));

            lab.Datacenters.SetTaskDescription(task, "nightly consolidation");
            Assert.Equal("nightly consolidation", lab.Datacenters.GetTaskInfoDescription(lab.Vms.GetTaskInfo(task)));

            // A description that the library did not set (another key) is not its description.
            lab.VCenter.SetTaskDescription(new ManagedObjectReference { type = "Task", Value = task.Value }, new LocalizableMessage { key = "other", message = "set elsewhere" });
            Assert.Equal(string.Empty, lab.Datacenters.GetTaskInfoDescription(lab.Vms.GetTaskInfo(task)));
        }

        [Theory]
        [InlineData("vm1", false, null, 57)]
        [InlineData("vm1", false, TaskState.Error, 1)]
        [InlineData("DC1", true, null, 58)]
        [InlineData("DC1", false, null, 0)]
        public void EnumeratesTheTasksOfAVmOrDatacenterInTheGivenStatesPastAPageOf50(string entity, bool recursive, TaskState? state, int count)
        {
            var states = state == null ? new TaskState[0] : new[] { state.Value };
            var tasks = entity == "vm1"
                ? lab.Vms.EnumerateTasks(view, states.ToList())
                : lab.Datacenters.EnumerateTasks(lab.Datacenters.GetDataCenterView(entity).MoRef, states.ToList(), recursive);

            Assert.Equal(count, tasks.Select(t => t.Key).Distinct().Count());
            Assert.All(tasks, t => Assert.True(state == null || t.State == state));
        }

        [Fact]
        public void EnumerateTasksLeavesNoCollectorOnTheServer()
        {
            // The server holds 32 collectors a session: each call destroys its own.
            for (int i = 0; i < 40; i++)
            {
                Assert.Equal(57, lab.Vms.EnumerateTasks(view, new TaskState[0].ToList()).Count);
            }
        }

        [Fact]
        public void GetTaskStateReadsTheStateOfTheTask()
        {
            Assert.Equal(TaskState.Success, lab.Datacenters.GetTaskState(lab.Vms.ConsolidateVMDisksAsync(view)));
            // vm1 is already upgraded, so another upgrade fails.
            Assert.Equal(TaskState.Error, lab.Datacenters.GetTaskState(new VSphereManagedObjectReference(lab.VCenter.UpgradeVM_Task(vm1.Ref, null))));

            // A server that returns the task without its info: the failed upgrade then reads as Success.
            var withoutInfo = (VimPortType)new TaskInfoLeftOut(lab.VCenter).GetTransparentProxy();
            var failedTask = new VSphereManagedObjectReference(lab.VCenter.UpgradeVM_Task(vm1.Ref, null));
            Assert.Equal(TaskState.Success, new DatacenterOperations(withoutInfo, lab.Content).GetTaskState(failedTask));
        }

        /// <summary>
        /// The service, answering property reads with the objects only, as a server does for a task
        /// whose info it no longer holds.
        /// </summary>
        private sealed class TaskInfoLeftOut : RealProxy
        {
            private readonly VimPortType target;

            public TaskInfoLeftOut(VimPortType target) : base(typeof(VimPortType))
            {
                this.target = target;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var result = call.MethodBase.Invoke(target, call.Args);
                if (result is RetrievePropertiesExResponse response)
                {
                    foreach (var content in response.returnval.objects)
                    {
                        content.propSet = null;
                    }
                }

                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
