/*
 * A host view exposing its product version, power and maintenance state, hardware and
 * configuration summaries, and references to its datastore browser, datastore system and storage
 * system.
 */
using VMware.Interfaces.Contracts.Generated;

namespace VMware.Interfaces.Models
{
    public interface IHostSystem : IManagedEntity
    {
        string ProductVersion { get; }

        string PowerState { get; }

        bool InMaintenanceMode { get; }

        HostHardwareSummary HardwareSummary { get; }

        HostConfigSummary Config { get; }

        IManagedObjectReference DatastoreBrowser { get; }

        IManagedObjectReference DatastoreSystem { get; }

        IManagedObjectReference StorageSystem { get; }
    }
}
