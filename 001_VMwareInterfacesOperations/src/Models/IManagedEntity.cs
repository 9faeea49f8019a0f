using System.Collections.Generic;

namespace VMware.Interfaces.Models
{
    /// <summary>
    /// A cached view of a managed entity; UnmappedProperties keeps the fetched properties that the
    /// view does not expose as members.
    /// </summary>
    public interface IManagedEntity
    {
        IManagedObjectReference MoRef { get; }

        string Name { get; }

        IManagedObjectReference Parent { get; }

        Dictionary<string, object> UnmappedProperties { get; }

        void UpdateViewData();

        /// <summary>
        /// Fetches the named property paths again, or all properties when none are named.
        /// </summary>
        void UpdateViewData(params string[] properties);
    }
}
