/*
 * Gives folders a managed-entity view with no properties of their own; populating it only writes a
 * trace message.
 */
using Vim25Api;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Logger;


namespace VMware.VSphere.Management.Models
{
    internal class FolderView : ManagedEntityView, IFolder
    {
        public FolderView(VimPortType service, ServiceContent serviceContent, ObjectContent objectContent) : base(service, serviceContent, objectContent) { }

        /// <summary>
        /// Nothing from objectContent is read, so any fetched properties are ignored here.
        /// </summary>
        protected override void PopulateView(ObjectContent objectContent)
        {
            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "FolderView does not expose any additional properties.");
        }
    }
}
