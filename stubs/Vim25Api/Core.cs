// Stands in for the vSphere web-service proxy (Vim25Api): the managed object reference, the service content and the property collector's data objects.

namespace Vim25Api
{
    public partial class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public partial class ServiceContent
    {
        /// <summary>
        /// The vSphere ServiceContent holds many more references, such as eventManager, searchIndex
        /// and userDirectory; this stub keeps only the nine manager references below and the about
        /// info.
        /// </summary>
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference viewManager;
        public ManagedObjectReference taskManager;
        public ManagedObjectReference perfManager;
        public ManagedObjectReference authorizationManager;
        public ManagedObjectReference sessionManager;
        public ManagedObjectReference guestOperationsManager;
        public ManagedObjectReference virtualDiskManager;
        public AboutInfo about;
    }

    public partial class AboutInfo
    {
        /// <summary>
        /// The vSphere AboutInfo has more fields, such as name, fullName and build; this stub keeps
        /// only these three.
        /// </summary>
        public string apiType;
        public string version;
        public string apiVersion;
    }

    public partial class ObjectContent
    {
        public ManagedObjectReference obj;
        public DynamicProperty[] propSet;
    }

    public partial class DynamicProperty
    {
        public string name;
        public object val;
    }

    public partial class PropertyFilterSpec
    {
        public PropertySpec[] propSet;
        public ObjectSpec[] objectSet;
    }

    public partial class PropertySpec
    {
        public string type;
        public bool all;
        public bool allSpecified;
        public string[] pathSet;
    }

    public partial class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public partial class SelectionSpec
    {
        public string name;
    }

    public partial class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public partial class RetrieveOptions
    {
    }

    public partial class RetrieveResult
    {
        public string token;
        public ObjectContent[] objects;
    }

    public partial class UserSession
    {
        public string key;
        public string userName;
    }

    public partial class AuthorizationRole
    {
        public int roleId;
        public string name;
        public string[] privilege;
    }

    public partial class Permission
    {
        public ManagedObjectReference entity;
        public bool propagate;
        public string principal;
        public int roleId;
    }
}
