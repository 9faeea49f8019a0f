/*
 * A resource pool view whose host name and owner are settable.
 */
namespace VMware.Interfaces.Models
{
    public interface IResourcePool : IManagedEntity
    {
        string InHost { get; set; }

        IManagedObjectReference Owner { get; set; }
    }
}
