/*
 * Wraps a datastore's retrieved properties. PopulateView turns the browser reference, host mounts
 * and summary into contract types through the shared AutoMapper mapper. GetMappedProperties names
 * the five properties to request. Destroy asks the server to remove the datastore's children
 * through the wrapped reference.
 */
using System.Linq;
using Vim25Api;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Logger;


namespace VMware.VSphere.Management.Models
{
    internal class DatastoreView : ManagedEntityView, IDatastore
    {
        public DatastoreView(VimPortType service, ServiceContent serviceContent, ObjectContent objectContent) : base(service, serviceContent, objectContent) { }

        public VMware.Interfaces.Contracts.Generated.DatastoreSummary Summary { get; private set; }

        public VMware.Interfaces.Contracts.Generated.DatastoreHostMount[] Host { get; private set; }

        public IManagedObjectReference Browser { get; private set; }

        /// <summary>
        /// Call to delete the datastore (all its children).
        /// </summary>
        public void Destroy()
        {
            // Casts MoRef to VSphereManagedObjectReference to reach the raw Vim25 reference that
            // the service call takes.
            base.Service.DestroyChildren((this.MoRef as VSphereManagedObjectReference).InternalMoRef);
        }

        protected override void PopulateView(ObjectContent objectContent)
        {
            object val = null;
            // Built outside the try, so a duplicate property name throws to the caller instead of
            // being traced.
            var vCenterProperties = objectContent.propSet.ToDictionary(p => p.name, p => p.val);

            // Properties are set in the order browser, host, summary. A failed cast or mapping is
            // traced and skips the remaining steps, which leaves those properties null while the
            // earlier ones stay set.
            try
            {
                if (vCenterProperties.TryGetValue("browser", out val))
                {
                    this.Browser = new VSphereManagedObjectReference((ManagedObjectReference)val);
                }
                if (vCenterProperties.TryGetValue("host", out val))
                {
                    var hostMounts = (Vim25Api.DatastoreHostMount[])val;
                    this.Host = VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.DatastoreHostMount[]>(hostMounts);
                }
                if (vCenterProperties.TryGetValue("summary", out val))
                {
                    var summary = (Vim25Api.DatastoreSummary)val;
                    this.Summary = VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.DatastoreSummary>(summary);
                }
            }
            catch (System.Exception ex)
            {
                VSphereDiagnostics.TraceException(VSphereDiagnostics.Tracer(), ex, "Caught exception in mapping for the VM {0}.", this.Name);
            }
        }

        protected override string[] GetMappedProperties()
        {
            return DatastoreProperties;
        }

        internal static string[] DatastoreProperties => datastoreProperties;
        /// <summary>
        /// name and parent are requested but not read in PopulateView.
        /// </summary>
        private static string[] datastoreProperties = new string[] { "browser", "host", "name", "parent", "summary" };
    }
}
