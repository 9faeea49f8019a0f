using System.Collections.Generic;
using VMware.Interfaces.Models;

namespace VMware.Interfaces.Operations
{
    /// <summary>
    /// Contains Operations that check the privileges of the logged in user.
    /// </summary>
    public interface IAuthorizationManagerOperations
    {
        /// <summary>
        /// The entities on which the user holds no role with every required privilege are returned
        /// in invalidEntities.
        /// </summary>
        bool ValidatePermissionsOnEntities(IList<IManagedEntity> entityList, HashSet<string> requiredPrivileges, out IList<IManagedEntity> invalidEntities);
        /// <summary>
        /// The required privileges that the current session lacks on the entity are returned in
        /// unavailablePermissions.
        /// </summary>
        bool ValidateUserPrivilegeOnEntity(IManagedEntity entity, HashSet<string> requiredPrivileges, out HashSet<string> unavailablePermissions);
    }
}
