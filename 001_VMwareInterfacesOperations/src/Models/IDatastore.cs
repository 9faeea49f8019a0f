/*
 * A datastore view with its summary, host mounts, browser reference, and Destroy.
 */
using VMware.Interfaces.Contracts.Generated;

namespace VMware.Interfaces.Models
{
    public interface IDatastore : IManagedEntity
    {
        DatastoreSummary Summary { get; }

        DatastoreHostMount[] Host { get; }

        IManagedObjectReference Browser { get; }

        void Destroy();
    }
}
