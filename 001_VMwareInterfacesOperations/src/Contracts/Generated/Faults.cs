// The contract mirrors of the Vim25Api types: the method fault classes.

namespace VMware.Interfaces.Contracts.Generated
{
    public class MethodFault
    {
    }
}
