using System.Linq;
using Vim25Api;
using VMware.Interfaces.Models;

namespace VMware.VSphere.Management.Models
{
    /// <summary>
    /// View of a resource pool that also reads its owner.
    /// </summary>
    internal class ResourcePoolView : ManagedEntityView, IResourcePool
    {
        private static string[] resourcePoolProperties = new string[]
        {
            "name",
            "parent",
            "owner"
        };

        public ResourcePoolView(VimPortType service, ServiceContent serviceContent, ObjectContent resourcepool)
            : base(service, serviceContent, resourcepool)
        {
            // Each construction appends the base names again, so the static list grows with every
            // instance, for example 3, then 5, then 7 entries. Membership checks still work, but
            // ResourcePoolProperties can hold duplicates.
            ResourcePoolView.resourcePoolProperties = base.GetMappedProperties().Concat(ResourcePoolView.resourcePoolProperties).ToArray();
        }

        public string InHost { get; set; }

        public IManagedObjectReference Owner { get; set; }

        internal static string[] ResourcePoolProperties
        {
            get { return resourcePoolProperties; }
        }

        /// <summary>
        /// Runs from the base constructor before the list above is extended, so the first populate
        /// uses the unextended list.
        /// </summary>
        protected override void PopulateView(ObjectContent datacenter)
        {
            object tempObject = null;
            var dictionary = datacenter.propSet.ToDictionary(p => p.name, p => (object)p.val);

            if (dictionary.TryGetValue("owner", out tempObject))
            {
                Owner = new VSphereManagedObjectReference((ManagedObjectReference)tempObject);
            }
        }

        protected override string[] GetMappedProperties()
        {
            return resourcePoolProperties;
        }
    }
}
