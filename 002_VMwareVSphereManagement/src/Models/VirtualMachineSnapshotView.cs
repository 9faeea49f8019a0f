/*
 * View of a virtual machine snapshot that adds to the base name and parent by mapping the
 * snapshot's "config" property, through the shared AutoMapper profile, into the contract
 * VirtualMachineConfigInfo. GetMappedProperties is not overridden, so only name and parent count
 * as mapped. A returned config is still skipped by the base unmapped-property loop, because it is
 * neither primitive nor a managed object reference.
 */
using System.Linq;
using AutoMapper;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;

namespace VMware.VSphere.Management.Models
{
    internal class VirtualMachineSnapshotView : ManagedEntityView, IVirtualMachineSnapshot
    {
        private static string[] virtualMachineSnapshotProperties = new string[]
        {
            "config"
        };

        public VirtualMachineSnapshotView(Vim25Api.VimPortType service, Vim25Api.ServiceContent serviceContent, Vim25Api.ObjectContent virtualMachineSnapshot)
            : base(service, serviceContent, virtualMachineSnapshot)
        {
        }

        public VirtualMachineConfigInfo Config { get; private set; }

        internal static string[] VirtualMachineSnapshotProperties
        {
            get { return virtualMachineSnapshotProperties; }
        }

        protected override void PopulateView(Vim25Api.ObjectContent virtualMachineSnapshot)
        {
            object tempObject = null;
            var dictionary = virtualMachineSnapshot.propSet.ToDictionary(p => p.name, p => (object)p.val);

            if (dictionary.TryGetValue("config", out tempObject))
            {
                var virtualMachineConfigInfoResult = (Vim25Api.VirtualMachineConfigInfo)tempObject;
                this.Config = VMwareAutoMapperProfile.Mapper.Map<VirtualMachineConfigInfo>(virtualMachineConfigInfoResult);
            }
        }
    }
}
