/*
 * Builds a datacenter view from a retrieved property set. PopulateView wraps the datastore list
 * and the VM folder as references. GetMappedProperties supplies the names to request, merged once
 * with the base names into a shared static array.
 */
using System.Linq;
using Vim25Api;
using VMware.Interfaces.Models;


namespace VMware.VSphere.Management.Models
{
    internal class DatacenterView : ManagedEntityView, IDatacenter
    {
        public DatacenterView(VimPortType service, ServiceContent serviceContent, ObjectContent datacenter) : base(service, serviceContent, datacenter) { }

        public IManagedObjectReference[] Datastore { get; private set; }

        public IManagedObjectReference VmFolder { get; private set; }

        protected override void PopulateView(ObjectContent datacenter)
        {
            object val = null;
            // Keys are property paths, and a repeated name makes ToDictionary throw. A property
            // absent from the set leaves Datastore or VmFolder null.
            var objectProperties = datacenter.propSet.ToDictionary(p => p.name, p => p.val);
            if (objectProperties.TryGetValue("datastore", out val))
            {
                var mapedProperties = ((ManagedObjectReference[])val).Select(ds => new VSphereManagedObjectReference(ds)).ToArray();
                this.Datastore = mapedProperties;
            }

            if (objectProperties.TryGetValue("vmFolder", out val))
            {
                VmFolder = new VSphereManagedObjectReference(val as ManagedObjectReference);
            }
        }

        protected override string[] GetMappedProperties()
        {
            // Merges only while some base name is missing. After the first merge the static array
            // holds the base names followed by datastore and vmFolder, so later calls return it
            // unchanged.
            if (!base.GetMappedProperties().All(prop => datacenterProperties.Contains(prop)))
            {
                DatacenterView.datacenterProperties = base.GetMappedProperties().Concat(DatacenterView.datacenterProperties).ToArray();
            }
            return DatacenterView.datacenterProperties;
        }

        private static string[] datacenterProperties = new[] { "datastore", "vmFolder" };
    }
}
