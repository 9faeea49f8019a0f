using System;
using System.Linq;
using Vim25Api;
using VMware.VSphere.Management.Operations;

namespace VSphereExample
{
    /// <summary>
    /// A caller of the library against the in-memory vCenter stand-in: lays out a datacenter with
    /// a host and two VMs, logs in, finds a VM, powers it on, takes a snapshot and prints what the
    /// library reads back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var vCenter = new InMemoryVCenter();
            vCenter.AddUser("administrator", "secret");
            var datacenter = vCenter.AddDatacenter("DC1");
            vCenter.AddDatastore(datacenter, "datastore1", capacityGB: 500);
            var host = vCenter.AddHost(datacenter, "esx1", version: "7.0.3");
            vCenter.AddVm(host, "web01").AddDisk(16 * 1024 * 1024);
            vCenter.AddVm(host, "db01").AddDisk(32 * 1024 * 1024);

            VimPortType service = vCenter;
            var content = service.RetrieveServiceContent(new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" });
            service.Login(content.sessionManager, "administrator", "secret", null);

            var datacenterOperations = new DatacenterOperations(service, content);
            var vmOperations = new VirtualMachineOperations(service, content, datacenterOperations, null);

            var vm = vmOperations.GetVmViewByNameInDatacenter("web01", datacenterOperations.GetDataCenterView("DC1"));
            vmOperations.PowerOn(vm);
            vmOperations.CreateSnapshot(vm, "before-update", "taken by the example", memory: false, quiesce: false);

            vmOperations.UpdateVmView(vm);
            Console.WriteLine($"{vm.Name}: {vm.Summary.Runtime.PowerState}");
            Console.WriteLine("snapshots: " + string.Join(", ", vmOperations.EnumerateSnapshots(vm).Select(snapshot => snapshot.Name)));
        }
    }
}
