/*
 * A datacenter view exposing its datastore references and VM folder.
 */
namespace VMware.Interfaces.Models
{
    public interface IDatacenter : IManagedEntity
    {
        IManagedObjectReference[] Datastore { get; }

        IManagedObjectReference VmFolder { get; }
    }
}
