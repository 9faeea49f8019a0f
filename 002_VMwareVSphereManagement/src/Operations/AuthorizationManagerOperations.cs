using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Models;
using VMware.Interfaces.Operations;
using VMware.VSphere.Management.Models;
using VMware.VSphere.Management.Logger;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMware.VSphere.Management.Operations
{
    /// <summary>
    /// Checks privileges two ways: by matching the user's permissions against roles that hold every
    /// required privilege, or by asking the server directly for the current session.
    /// </summary>
    public class AuthorizationManagerOperations : IAuthorizationManagerOperations
    {
        private VimPortType service;
        private ServiceContent serviceContent;
        private ManagedObjectReference authorizationManager;

        public AuthorizationManagerOperations(VimPortType service, ServiceContent serviceContent)
        {
            this.service = service;
            this.serviceContent = serviceContent;
            this.authorizationManager = serviceContent.authorizationManager;
        }

        /// <summary>
        /// This method checks if the user has all the required permissions for the valid entities(Clusters/VMs).
        /// </summary>
        /// <param name="entityList">List of entities on which the task has to be performed</param>
        /// <param name="requiredPrivileges">List of permissions required</param>
        /// <param name="invalidEntities">List of entities with invalid permissions</param>
        public bool ValidatePermissionsOnEntities(IList<IManagedEntity> entityList,
            HashSet<string> requiredPrivileges,
            out IList<IManagedEntity> invalidEntities)
        {
            // The out parameter is assigned before any early return, so callers always receive a
            // list.
            invalidEntities = new List<IManagedEntity>();

            List<int> availableRolesWithPermission = GetRolesWithRequiredPrivileges(requiredPrivileges);

            // With no qualifying role, no entity can pass, so every entity is reported invalid
            // without querying permissions.
            if (!availableRolesWithPermission.Any())
            {
                VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(), "No valid roles found.");
                // This hands back the caller's own list object, not a new list.
                invalidEntities = entityList;
                return false;
            }

            // The user name is read once and used for every entity in the loop.
            string userId = ((UserSession)VSphereUtilities.GetDynamicProperty(serviceContent.sessionManager, "currentSession", service, serviceContent)).userName;

            foreach (IManagedEntity managedEntity in entityList)
            {
                if (!ValidateUserPermissionOnEntity(managedEntity, userId, availableRolesWithPermission))
                {
                    invalidEntities.Add(managedEntity);
                }
            }

            if (invalidEntities.Any())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method would check if the logged in user has all the required privileges.
        /// </summary>
        /// <param name="entity">Entity on which the operation has to be performed</param>
        /// <param name="requiredPrivileges">List of permissions required</param>
        /// <param name="unavailablePermissions">List of permissions which are not available for this entity</param>
        public bool ValidateUserPrivilegeOnEntity(IManagedEntity entity,
            HashSet<string> requiredPrivileges,
            out HashSet<string> unavailablePermissions)
        {
            unavailablePermissions = new HashSet<string>();
            // Only servers whose apiType contains "VirtualCenter" and whose version string
            // compares at or above "5.0.0" are accepted; otherwise NotSupported is thrown before
            // any server call.
            if (!serviceContent.about.apiType.Contains("VirtualCenter") || string.Compare(serviceContent.about.version, "5.0.0") < 0)
            {
                VSphereDiagnostics.TraceError(VSphereDiagnostics.Tracer(), "This method is supported only for the vCenter with the version 5.0.0 and above.");
                throw VMwareClientException.NotSupported();
            }

            Dictionary<string, bool> privilegesCheck = HasPrivilegeOnEntity(entity, requiredPrivileges);
            foreach (KeyValuePair<string,bool> kvp in privilegesCheck)
            {
                if(!kvp.Value)
                    unavailablePermissions.Add(kvp.Key);
            }

            if (unavailablePermissions.Any())
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// This method would look for the roles in the association with the Privileges passed.
        /// </summary>
        /// <param name="requiredPrivileges">List of permissions required</param>
        private List<int> GetRolesWithRequiredPrivileges(HashSet<string> requiredPrivileges)
        {
            List<int> roleIds = new List<int>();
            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(),"List of privileges to validate: {0}.", string.Join(",", requiredPrivileges));

            // Get the list of all permissions authorized in the system.
            AuthorizationRole[] authorizationRoles = (AuthorizationRole[])VSphereUtilities.GetDynamicProperty(authorizationManager, "roleList", service, serviceContent);
            // A role qualifies only if it holds every required privilege. For example, required
            // {A,B} with role {A,B,C} leaves nothing after Except and qualifies, while role {A}
            // leaves {B} and is skipped.
            foreach (var singleAuthRole in authorizationRoles)
            {
                List<string> rolePermissions = new List<string>();
                // A role with no privilege array counts as empty, so it qualifies only when no
                // privileges are required.
                if(singleAuthRole.privilege != null)
                    rolePermissions = singleAuthRole.privilege.ToList();

                //Check for all the permissions are in the role and this role can be used for remaining validation.
                if(!requiredPrivileges.Except(rolePermissions).Any())
                {
                    VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(),$"Role '{singleAuthRole.name}' with Id '{singleAuthRole.roleId}' has required privileges.");
                    roleIds.Add(singleAuthRole.roleId);
                }
            }

            return roleIds;
        }

        /// <summary>
        /// This method checks if the user has required permissions on the valid Entity.
        /// It fetches all the permissions on the entity and filters based on the user Id.
        /// 
        /// </summary>
        /// <param name="entity">Entity on which the operation has to be performed</param>
        /// <param name="userId">UserId of the logged in user.</param>
        /// <param name="roleIds">List of RoleIds with the required privileges</param>
        private bool ValidateUserPermissionOnEntity(IManagedEntity entity, string userId, List<int> roleIds)
        {
            ManagedObjectReference entityMoRef = ((VSphereManagedObjectReference)entity.MoRef).InternalMoRef;

            // Get all the permissions on the entity.
            RetrieveEntityPermissionsResponse permissionResponse = service.RetrieveEntityPermissions(
                new RetrieveEntityPermissionsRequest()
                {
                    _this = authorizationManager,
                    entity = entityMoRef,
                    inherited = true
                }
            );

            // Passes when any permission has this exact principal (case-insensitive) and one of
            // the qualifying role ids.
            if (permissionResponse.returnval.Where(p => p.principal.Equals(userId, System.StringComparison.OrdinalIgnoreCase) && 
                    roleIds.Contains(p.roleId)).Any())
            {
                VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "User with Id: " + userId + " has valid permissions on entity: " + entity.Name + ".");
                return true;
            }

            VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(), "User with Id: " + userId + " does not have valid permissions on entity: " + entity.Name + ".");
            return false;
        }

        /// <summary>
        /// This method checkes if the privileges are granted to the current session on the given Entity
        /// </summary>
        /// <param name="requiredPrivileges">List of required privileges</param>
        private Dictionary<string, bool> HasPrivilegeOnEntity(IManagedEntity entity, HashSet<string> requiredPrivileges)
        {
            Dictionary<string, bool> hasPrivilegeOnEntity = new Dictionary<string, bool>();

            ManagedObjectReference entityMoRef = ((VSphereManagedObjectReference)entity.MoRef).InternalMoRef;
            // The current session key identifies whose privileges the server evaluates.
            string sessionID = ((UserSession)VSphereUtilities.GetDynamicProperty(serviceContent.sessionManager,"currentSession" ,service, serviceContent)).key;
            // The array is kept so result[i] can be paired with the same privileges[i] sent in the
            // request.
            var privileges = requiredPrivileges.ToArray();
            var result = service.HasPrivilegeOnEntity(
                new HasPrivilegeOnEntityRequest()
                {
                    _this = authorizationManager,
                    entity = entityMoRef,
                    sessionId = sessionID,
                    privId = privileges
                }
            ).returnval;

            // Results are positional: the i-th boolean answers the i-th privilege sent. HashSet
            // input has no duplicates, so Add cannot collide.
            for(int i = 0; i < result.Count(); i++)
            {
                hasPrivilegeOnEntity.Add(privileges[i], result[i]);
            }

            return hasPrivilegeOnEntity;
        }
    }
}
