namespace VMware.Interfaces.Operations
{
    /// <summary>
    /// Contains Operations on datastores.
    /// </summary>
    public interface IDatastoreOperations
    {
    }
}
