/*
 * Builds a snapshot model from a snapshot reference. It fetches the properties listed in
 * VirtualMachineSnapshotView.VirtualMachineSnapshotProperties through the shared service, then
 * passes them and the connection to the view.
 */
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Models;
using Vim25Api;
using VMware.Interfaces.Operations;
using VMware.VSphere.Management.Common;

namespace VMware.VSphere.Management.Operations
{
    public class VirtualMachineSnapshotOperations : IVirtualMachineSnapshotOperations
    {
        private VimPortType service;
        private ServiceContent serviceContent;
        public VirtualMachineSnapshotOperations(VimPortType service, ServiceContent serviceContent)
        {
            this.service = service;
            this.serviceContent = serviceContent;
        }
        public IVirtualMachineSnapshot GetVmSnapshotFromMoRef(IManagedObjectReference snapshotMoRef)
        {
            // The reference must be a VSphereManagedObjectReference. The cast exposes the
            // underlying vim reference that the property query needs.
            ObjectContent snapshotView = VSphereUtilities.GetEntityViewByProperties(((VSphereManagedObjectReference)snapshotMoRef).InternalMoRef, VirtualMachineSnapshotView.VirtualMachineSnapshotProperties, service, serviceContent);
            return new VirtualMachineSnapshotView(service, serviceContent, snapshotView);
        }
    }
}
