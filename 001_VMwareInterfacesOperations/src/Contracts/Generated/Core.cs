// The contract mirrors of the Vim25Api types: the managed object reference, the service content and the property collector's data objects.

namespace VMware.Interfaces.Contracts.Generated
{
    public class ManagedObjectReference
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
