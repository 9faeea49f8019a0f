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
            // The base names are merged into the shared static list only when one is missing, so
            // later constructions find them present and leave the list as it is.
            if (!base.GetMappedProperties().All(prop => resourcePoolProperties.Contains(prop)))
            {
                ResourcePoolView.resourcePoolProperties = base.GetMappedProperties().Concat(ResourcePoolView.resourcePoolProperties).ToArray();
            }
        }

        public string InHost { get; set; }

        public IManagedObjectReference Owner { get; set; }

        internal static string[] ResourcePoolProperties
        {
            get { return resourcePoolProperties; }
        }

        /// <summary>
        /// Runs from the base constructor, before the constructor body above.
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
