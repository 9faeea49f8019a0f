namespace VMware.Interfaces.Models
{
    /// <summary>
    /// A reference to a server-side managed object: its type name and its identifier.
    /// </summary>
    public interface IManagedObjectReference
    {
        string Type { get; }

        string Value { get; }
    }
}
