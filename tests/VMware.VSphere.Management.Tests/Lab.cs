using Vim25Api;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Operations;

namespace VMware.VSphere.Management.Tests
{
    /// <summary>
    /// A vCenter stand-in with one datacenter, datastore and host, logged in as a caller logs in,
    /// and the library's operation classes created over it as a caller creates them.
    /// </summary>
    internal sealed class Lab
    {
        public Lab(string version = "7.0.3")
        {
            VCenter = new InMemoryVCenter(version);
            VCenter.AddUser("admin", "secret");
            Datacenter = VCenter.AddDatacenter("DC1");
            Datastore = VCenter.AddDatastore(Datacenter, "datastore1");
            Host = VCenter.AddHost(Datacenter, "esx1");
            Content = VCenter.RetrieveServiceContent(new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" });
            VCenter.Login(Content.sessionManager, "admin", "secret", null);
            Datacenters = new DatacenterOperations(VCenter, Content);
            Vms = new VirtualMachineOperations(VCenter, Content, Datacenters, null);
        }

        public InMemoryVCenter VCenter { get; }

        public ServiceContent Content { get; }

        public InMemoryVCenter.Datacenter Datacenter { get; }

        public InMemoryVCenter.Datastore Datastore { get; }

        public InMemoryVCenter.Host Host { get; }

        public DatacenterOperations Datacenters { get; }

        public VirtualMachineOperations Vms { get; }

        /// <summary>
        /// Reads the VM's view through the library, as a caller finds it by name in the datacenter.
        /// </summary>
        public IVirtualMachine View(string vmName)
        {
            return Vms.GetVmViewByNameInDatacenter(vmName, Datacenters.GetDataCenterView(Datacenter.Name));
        }
    }
}
