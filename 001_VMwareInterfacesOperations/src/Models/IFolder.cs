/*
 * A folder view that adds nothing to IManagedEntity's members.
 */
namespace VMware.Interfaces.Models
{
    public interface IFolder : IManagedEntity
    {
    }
}
