/*
 * A snapshot view that exposes a virtual machine configuration.
 */
using VMware.Interfaces.Contracts.Generated;

namespace VMware.Interfaces.Models
{
    public interface IVirtualMachineSnapshot : IManagedEntity
    {
        VirtualMachineConfigInfo Config { get; }
    }
}
