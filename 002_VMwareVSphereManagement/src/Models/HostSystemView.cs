/*
 * Turns a host's retrieved property set into a view. PopulateView wraps the datastore browser,
 * datastore system and storage system references. It also flattens the host summary into version,
 * power state and maintenance values, plus mapped hardware and config summaries.
 * GetMappedProperties returns the fixed list to request, which asks for the two config manager
 * members by dotted path.
 */
using System.Linq;
using Vim25Api;
using VMware.Interfaces.Models;


namespace VMware.VSphere.Management.Models
{
    internal class HostSystemView : ManagedEntityView, IHostSystem
    {
        public HostSystemView(VimPortType service, ServiceContent serviceContent, ObjectContent host) : base(service, serviceContent, host) { }

        public string ProductVersion { get; private set; }

        public string PowerState { get; private set; }

        public bool InMaintenanceMode { get; private set; }

        public VMware.Interfaces.Contracts.Generated.HostHardwareSummary HardwareSummary { get; private set; }

        public VMware.Interfaces.Contracts.Generated.HostConfigSummary Config { get; private set; }

        public IManagedObjectReference DatastoreBrowser { get; private set; }

        public IManagedObjectReference DatastoreSystem { get; private set; }

        public IManagedObjectReference StorageSystem { get; private set; }

        internal static string[] HostProperties => hostProperties;

        protected override void PopulateView(ObjectContent host)
        {
            object val = null;
            var vCenterProperties = host.propSet.ToDictionary(p => p.name, p => p.val);
            if (vCenterProperties.TryGetValue("datastoreBrowser", out val))
            {
                DatastoreBrowser = new VSphereManagedObjectReference((ManagedObjectReference)val);
            }

            // A whole configManager value takes precedence and supplies both references. Otherwise
            // the dotted paths from hostProperties arrive as separate entries named
            // configManager.datastoreSystem and configManager.storageSystem, and each is read on
            // its own.
            if (vCenterProperties.TryGetValue("configManager", out val))
            {
                var configManager = (Vim25Api.HostConfigManager)val;
                DatastoreSystem = new VSphereManagedObjectReference(configManager.datastoreSystem);
                StorageSystem = new VSphereManagedObjectReference(configManager.storageSystem);
            }
            else
            {
                if (vCenterProperties.TryGetValue("configManager.datastoreSystem", out val))
                {
                    DatastoreSystem = new VSphereManagedObjectReference((ManagedObjectReference)val);
                }
                if (vCenterProperties.TryGetValue("configManager.storageSystem", out val))
                {
                    StorageSystem = new VSphereManagedObjectReference((ManagedObjectReference)val);
                }
            }

            // summary is a HostListSummary, and its config, product and runtime members are
            // dereferenced directly. No exception is caught here, so cast or mapping failures
            // reach the caller.
            if (vCenterProperties.TryGetValue("summary", out val))
            {
                var summary = (Vim25Api.HostListSummary)val;
                ProductVersion = summary.config.product.version;
                InMaintenanceMode = summary.runtime.inMaintenanceMode;
                // The enum name is stored as text, for example poweredOn.
                PowerState = summary.runtime.powerState.ToString();
                HardwareSummary = VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.HostHardwareSummary>(summary.hardware);
                Config = VMwareAutoMapperProfile.Mapper.Map<VMware.Interfaces.Contracts.Generated.HostConfigSummary>(summary.config);
            }
        }

        protected override string[] GetMappedProperties()
        {
            return hostProperties;
        }

        /// <summary>
        /// Because this list requests only the two dotted members, PopulateView takes its else
        /// branch when fed the result of this list.
        /// </summary>
        private static string[] hostProperties = new string[] { "name", "parent", "datastoreBrowser", "configManager.datastoreSystem", "configManager.storageSystem", "summary" };
    }
}
