/*
 * Read-only wrapper around a vSphere SOAP ManagedObjectReference. Type and Value read straight
 * from the wrapped object, and InternalMoRef returns it, so views can cast an
 * IManagedObjectReference back to this class and pass the raw reference to service calls.
 */
using System;
using VMware.Interfaces.Models;

namespace VMware.VSphere.Management.Models
{
    internal class VSphereManagedObjectReference : IManagedObjectReference
    {
        private Vim25Api.ManagedObjectReference moRef;

        public VSphereManagedObjectReference(Vim25Api.ManagedObjectReference moRef)
        {
            this.moRef = moRef;
        }

        public string Type
        {
            get
            {
                return moRef.type;
            }
        }

        public string Value
        {
            get
            {
                return moRef.Value;
            }
        }

        public Vim25Api.ManagedObjectReference InternalMoRef
        {
            get
            {
                return moRef;
            }
        }
    }
}
