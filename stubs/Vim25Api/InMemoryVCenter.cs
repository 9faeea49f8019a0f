// In-memory stand-in for a vCenter server. vCenter is a server that commands other machines, so it
// is not rebuilt: this class takes the place of the web-service channel and the server for the
// library's example and tests, and does the server's work for real on a small in-memory inventory.
// This file: the object registry, the service content, the login and the inventory API.
namespace Vim25Api
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;

    /// <summary>
    /// An in-memory vCenter that implements <see cref="VimPortType"/>. Lay out an inventory, then hand
    /// the object to the library as its service:
    /// <code>
    /// var vc = new InMemoryVCenter();                          // root folder "Datacenters", about = VirtualCenter 7.0.3
    /// vc.AddUser("admin", "secret");
    /// var dc = vc.AddDatacenter("DC1");                        // with vm, host, datastore and network folders
    /// var ds = vc.AddDatastore(dc, "datastore1", capacityGB: 500);
    /// var host = vc.AddHost(dc, "esx1", version: "7.0.3");    // a ComputeResource with a root ResourcePool
    /// var vm = vc.AddVm(host, "vm1");                          // "[datastore1] vm1/vm1.vmx", vmx-13, off, PCI 100, IDE 200/201, SIO 400, LSI SCSI 1000
    /// int disk = vm.AddDisk(16 * 1024 * 1024);                 // "[datastore1] vm1/vm1.vmdk" on SCSI 1000, key 2000
    /// vm.SetGuestOs("windows9Server64Guest").SetTools(VirtualMachineToolsStatus.toolsOk).SetGuestHostName("vm1.corp").AddNic("VM Network", "00:50:56:00:00:01", "10.0.0.5");
    /// var content = vc.RetrieveServiceContent(new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" });
    /// vc.Login(content.sessionManager, "admin", "secret", null);
    /// </code>
    /// Inventory API: AddDatacenter(name, folder), AddFolder(parent, name), AddHost(dc, name, version,
    /// powerState, maintenanceMode, cpuModel, cpuPackages, cpuCores, folder), AddResourcePool(parent, name),
    /// AddVApp(host, name), AddDatastore(dc, name, capacityGB), AddVm(host, name, instanceUuid, datastore, folder, pool) (see
    /// <see cref="Vm"/> for its devices, snapshots, question and guest), AddUser(name, password),
    /// AddRole(id, name, privileges), AddPermission(entity, principal, roleId, propagate),
    /// AddPerfCounter(...), AddPerfInterval(...), AddPerfSample(...). <see cref="Files"/> holds the
    /// datastore files ("[ds] dir/file" to a disk uuid, "" for other files). Every handle exposes its
    /// ManagedObjectReference as Ref. Tasks complete at once, except a power-on that raises a question.
    /// Once any permission is laid out, ReconfigVM_Task needs the VirtualMachine.Config.* privileges of
    /// its changes on the VM (NoPermission otherwise); before that, every call is allowed.
    /// The stand-in is not thread-safe: use one instance per test.
    /// </summary>
    public partial class InMemoryVCenter : VimPortType
    {
        private const int PageSize = 10;
        private readonly Dictionary<string, Entity> objects = new Dictionary<string, Entity>();
        private readonly Dictionary<string, string> users = new Dictionary<string, string>();
        private readonly List<AuthorizationRole> roles = new List<AuthorizationRole>();
        private readonly Dictionary<string, Vm> unregistered = new Dictionary<string, Vm>();
        private readonly ServiceContent content;
        private readonly Entity root, propertyCollector, sessionManager;
        private UserSession session;
        private int seq;

        /// <summary>Creates an empty vCenter of the given version: only the root folder and the managers.</summary>
        public InMemoryVCenter(string version = "7.0.3")
        {
            root = Folder("group-d1", "Datacenters", null, "Folder", "Datacenter");
            propertyCollector = Manager("PropertyCollector", "propertyCollector");
            sessionManager = Manager("SessionManager", "SessionManager", () => P("currentSession", session));
            var processManager = Manager("GuestProcessManager", "guestOperationsProcessManager");
            var fileManager = Manager("GuestFileManager", "guestOperationsFileManager");
            content = new ServiceContent
            {
                rootFolder = root.Ref,
                propertyCollector = propertyCollector.Ref,
                viewManager = Manager("ViewManager", "ViewManager").Ref,
                taskManager = Manager("TaskManager", "TaskManager", () => P("recentTask", Refs(tasks))).Ref,
                perfManager = Manager("PerformanceManager", "PerfMgr", () => P("perfCounter", counters.ToArray(), "historicalInterval", intervals.ToArray())).Ref,
                authorizationManager = Manager("AuthorizationManager", "AuthorizationManager", () => P("roleList", roles.ToArray())).Ref,
                sessionManager = sessionManager.Ref,
                virtualDiskManager = Manager("VirtualDiskManager", "virtualDiskManager").Ref,
                guestOperationsManager = Manager("GuestOperationsManager", "guestOperationsManager", () => P("processManager", processManager.Ref, "fileManager", fileManager.Ref)).Ref,
                about = new AboutInfo { apiType = "VirtualCenter", version = version, apiVersion = version + ".0" },
            };
            Manager("ServiceInstance", "ServiceInstance", () => P("content", content));
        }

        /// <summary>The files on the datastores: "[datastore] dir/file" to the disk uuid ("" for files that are no disks).</summary>
        public Dictionary<string, string> Files { get; } = new Dictionary<string, string>();

        // ------------------------------------------------------------------ service instance, login

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            Get(_this);
            return Clone(content);
        }

        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            Get(_this);
            if (userName == null || !users.TryGetValue(userName, out var pw) || pw != password)
            {
                throw Fault(new InvalidLogin(), "Cannot complete login due to an incorrect user name or password.");
            }

            session = new UserSession { key = NewUuid(), userName = userName };
            return Clone(session);
        }

        // ------------------------------------------------------------------ inventory API

        /// <summary>Adds a datacenter under the root folder (or under the given folder), with its vm, host, datastore and network folders.</summary>
        public Datacenter AddDatacenter(string name, ManagedObjectReference folder = null)
        {
            var dc = Register(new Datacenter(this, "datacenter-" + ++seq), name, folder == null ? root : Get(folder));
            dc.VmFolderEntity = Folder("group-v" + ++seq, "vm", dc, "Folder", "VirtualMachine", "VirtualApp");
            dc.HostFolderEntity = Folder("group-h" + ++seq, "host", dc, "Folder", "ComputeResource");
            dc.DatastoreFolderEntity = Folder("group-s" + ++seq, "datastore", dc, "Folder", "Datastore");
            dc.NetworkFolderEntity = Folder("group-n" + ++seq, "network", dc, "Folder", "Network");
            return dc;
        }

        /// <summary>Adds a folder under a folder; it holds the same kind of children as its parent.</summary>
        public ManagedObjectReference AddFolder(ManagedObjectReference parent, string name)
        {
            var p = Get(parent);
            return Folder("group-" + ++seq, name, p, p.ChildTypes ?? new[] { "Folder" }).Ref;
        }

        /// <summary>Adds a host in its own ComputeResource (with a root ResourcePool "Resources") in the datacenter's host folder or the given folder.</summary>
        public Host AddHost(Datacenter dc, string name, string version = "7.0.3", HostSystemPowerState powerState = HostSystemPowerState.poweredOn, bool maintenanceMode = false, string cpuModel = "Intel(R) Xeon(R) Gold 6130 CPU @ 2.10GHz", short cpuPackages = 2, short cpuCores = 16, ManagedObjectReference folder = null)
        {
            var cr = Register(new Entity(this, "ComputeResource", "domain-s" + ++seq), name, folder == null ? dc.HostFolderEntity : Get(folder));
            var host = Register(new Host(this, "host-" + ++seq) { Dc = dc, Version = version, PowerState = powerState, InMaintenanceMode = maintenanceMode, CpuModel = cpuModel, CpuPackages = cpuPackages, CpuCores = cpuCores }, name, cr);
            host.Pool = Pool("Resources", cr, cr);
            cr.Props = () => P("host", new[] { host.Ref }, "resourcePool", host.Pool.Ref, "datastore", Refs(dc.Datastores()));
            return host;
        }

        /// <summary>Adds a resource pool under a resource pool.</summary>
        public ManagedObjectReference AddResourcePool(ManagedObjectReference parentPool, string name)
        {
            var parent = Get(parentPool);
            return Pool(name, parent, parent.Owner).Ref;
        }

        /// <summary>Adds a vApp (a resource pool that holds VMs) under the host's root pool; a VM added with it as its pool sits in it, with no parent but the vApp as parentVApp.</summary>
        public ManagedObjectReference AddVApp(Host host, string name) => Pool(name, host.Pool, host.Parent, "VirtualApp").Ref;

        /// <summary>Adds a datastore to the datacenter, mounted on its hosts; its free space is its capacity less the disks on it.</summary>
        public Datastore AddDatastore(Datacenter dc, string name, long capacityGB = 1024)
        {
            return Register(new Datastore(this, "datastore-" + ++seq) { Dc = dc, Capacity = capacityGB << 30 }, name, dc.DatastoreFolderEntity);
        }

        /// <summary>
        /// Adds a VM on the host, in the datacenter's vm folder (or the given folder) and the host's root pool
        /// (or the given pool), with its .vmx file "[datastore] name/name.vmx" on the given datastore (default:
        /// the datacenter's first, created as "datastore1" when there is none).
        /// </summary>
        public Vm AddVm(Host host, string name, string instanceUuid = null, string datastore = null, ManagedObjectReference folder = null, ManagedObjectReference pool = null)
        {
            datastore = datastore ?? host.Dc.Datastores().FirstOrDefault()?.Name ?? AddDatastore(host.Dc, "datastore1").Name;
            var rp = pool == null ? host.Pool : Get(pool);
            var vm = Register(new Vm(this, "vm-" + ++seq, host, rp), name, rp.Ref.type == "VirtualApp" ? rp : folder == null ? host.Dc.VmFolderEntity : Get(folder));
            vm.Init(instanceUuid ?? NewUuid(), $"[{datastore}] {name}/{name}.vmx");
            return vm;
        }

        /// <summary>Adds a user that can log in.</summary>
        public void AddUser(string name, string password) => users[name] = password;

        /// <summary>Adds a role holding the given privileges (e.g. "VirtualMachine.Interact.PowerOn").</summary>
        public void AddRole(int roleId, string name, params string[] privileges)
        {
            roles.RemoveAll(r => r.roleId == roleId);
            roles.Add(new AuthorizationRole { roleId = roleId, name = name, privilege = privileges });
        }

        /// <summary>Gives the principal the role on the entity; with propagate the permission also holds below it.</summary>
        public void AddPermission(ManagedObjectReference entity, string principal, int roleId, bool propagate = true)
        {
            if (roles.All(r => r.roleId != roleId))
            {
                throw new ArgumentException("No role " + roleId);
            }

            Get(entity).Permissions.Add(new Permission { entity = entity, principal = principal, roleId = roleId, propagate = propagate });
        }

        // ------------------------------------------------------------------ the object model

        /// <summary>A managed object of the stand-in; entities (folders, datacenters, hosts, VMs...) also have a name and a parent.</summary>
        public class Entity
        {
            internal Entity(InMemoryVCenter vc, string type, string value)
            {
                Vc = vc;
                Ref = new ManagedObjectReference { type = type, Value = value };
            }

            /// <summary>The reference of this object, as the server hands it out.</summary>
            public ManagedObjectReference Ref { get; internal set; }

            public string Name { get; internal set; }

            internal InMemoryVCenter Vc { get; }

            internal bool IsEntity { get; set; }

            internal Entity Parent { get; set; }

            internal Entity Owner { get; set; }

            internal string[] ChildTypes { get; set; }

            internal List<Entity> Children { get; } = new List<Entity>();

            internal List<Permission> Permissions { get; } = new List<Permission>();

            internal Func<Dictionary<string, object>> Props { get; set; } = () => new Dictionary<string, object>();

            /// <summary>The object's properties as the property collector serves them; null values are unset.</summary>
            internal Dictionary<string, object> AllProps()
            {
                var p = Props();
                if (IsEntity)
                {
                    p["name"] = Name;
                    if (!p.ContainsKey("parent"))
                    {
                        p["parent"] = Parent?.Ref;
                    }
                }

                return p;
            }

            internal IEnumerable<Entity> Descendants() => Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));

            internal bool IsUnder(Entity ancestor)
            {
                for (var p = Parent; p != null; p = p.Parent)
                {
                    if (p == ancestor)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>A datacenter: its four folders are exposed as references.</summary>
        public class Datacenter : Entity
        {
            internal Datacenter(InMemoryVCenter vc, string value) : base(vc, "Datacenter", value)
            {
                Props = () => P("vmFolder", VmFolder, "hostFolder", HostFolder, "datastoreFolder", DatastoreFolder, "networkFolder", NetworkFolder,
                    "datastore", Refs(Datastores()), "network", new ManagedObjectReference[0]);
            }

            public ManagedObjectReference VmFolder => VmFolderEntity.Ref;

            public ManagedObjectReference HostFolder => HostFolderEntity.Ref;

            public ManagedObjectReference DatastoreFolder => DatastoreFolderEntity.Ref;

            public ManagedObjectReference NetworkFolder => NetworkFolderEntity.Ref;

            internal Entity VmFolderEntity { get; set; }

            internal Entity HostFolderEntity { get; set; }

            internal Entity DatastoreFolderEntity { get; set; }

            internal Entity NetworkFolderEntity { get; set; }

            internal IEnumerable<Datastore> Datastores() => Vc.objects.Values.OfType<Datastore>().Where(d => d.Dc == this);
        }

        /// <summary>An ESXi host, in its ComputeResource; ComputeResource and ResourcePool are its parent and root pool.</summary>
        public class Host : Entity
        {
            internal Host(InMemoryVCenter vc, string value) : base(vc, "HostSystem", value)
            {
                var browser = vc.Manager("HostDatastoreBrowser", "datastoreBrowser-" + value);
                var datastoreSystem = vc.Manager("HostDatastoreSystem", "datastoreSystem-" + value);
                var storageSystem = vc.Manager("HostStorageSystem", "storageSystem-" + value);
                Props = () => P(
                    "vm", Refs(vc.objects.Values.OfType<Vm>().Where(v => v.Host == this)),
                    "datastore", Refs(Dc.Datastores()),
                    "datastoreBrowser", browser.Ref,
                    "configManager", new HostConfigManager { datastoreSystem = datastoreSystem.Ref, storageSystem = storageSystem.Ref },
                    "summary", new HostListSummary
                    {
                        config = new HostConfigSummary { product = new AboutInfo { apiType = "HostAgent", version = Version, apiVersion = Version } },
                        runtime = Runtime(),
                        hardware = new HostHardwareSummary { cpuModel = CpuModel, numCpuPkgs = CpuPackages, numCpuCores = CpuCores },
                    },
                    "runtime", Runtime());
            }

            public ManagedObjectReference ComputeResource => Parent.Ref;

            public ManagedObjectReference ResourcePool => Pool.Ref;

            public string Version { get; set; }

            public HostSystemPowerState PowerState { get; set; }

            public bool InMaintenanceMode { get; set; }

            internal string CpuModel { get; set; }

            internal short CpuPackages { get; set; }

            internal short CpuCores { get; set; }

            internal Datacenter Dc { get; set; }

            internal Entity Pool { get; set; }

            private HostRuntimeInfo Runtime() => new HostRuntimeInfo { powerState = PowerState, inMaintenanceMode = InMaintenanceMode };
        }

        /// <summary>A datastore of a datacenter; its url is "ds:///vmfs/volumes/name/".</summary>
        public class Datastore : Entity
        {
            internal Datastore(InMemoryVCenter vc, string value) : base(vc, "Datastore", value)
            {
                var browser = vc.Manager("HostDatastoreBrowser", "datastoreBrowser-" + value);
                Props = () => P(
                    "summary", new DatastoreSummary { name = Name, url = Url, capacity = Capacity, freeSpace = Capacity - Used(), type = "VMFS" },
                    "host", vc.objects.Values.OfType<Host>().Where(h => h.Dc == Dc).Select(h => new DatastoreHostMount { key = h.Ref, mountInfo = new HostMountInfo { path = Url, mounted = true } }).ToArray(),
                    "browser", browser.Ref,
                    "vm", Refs(vc.objects.Values.OfType<Vm>().Where(v => v.Datastores().Contains(this))));
            }

            public string Url => "ds:///vmfs/volumes/" + Name + "/";

            internal long Capacity { get; set; }

            internal Datacenter Dc { get; set; }

            private long Used() => Vc.objects.Values.OfType<Vm>().SelectMany(v => v.Disks())
                .Where(d => DatastoreName((d.backing as VirtualDeviceFileBackingInfo)?.fileName) == Name).Sum(d => d.capacityInKB * 1024);
        }

        // ------------------------------------------------------------------ registry helpers

        internal T Register<T>(T e, string name, Entity parent) where T : Entity
        {
            e.IsEntity = true;
            e.Name = name;
            e.Parent = parent;
            parent?.Children.Add(e);
            objects[e.Ref.Value] = e;
            return e;
        }

        internal void Unlink(Entity e)
        {
            objects.Remove(e.Ref.Value);
            e.Parent?.Children.Remove(e);
        }

        internal Entity Manager(string type, string value, Func<Dictionary<string, object>> props = null)
        {
            var e = new Entity(this, type, value);
            if (props != null)
            {
                e.Props = props;
            }

            objects[value] = e;
            return e;
        }

        private Entity Folder(string value, string name, Entity parent, params string[] childTypes)
        {
            var f = Register(new Entity(this, "Folder", value) { ChildTypes = childTypes }, name, parent);
            f.Props = () => P("childEntity", Refs(f.Children), "childType", f.ChildTypes);
            return f;
        }

        private Entity Pool(string name, Entity parent, Entity owner, string type = "ResourcePool")
        {
            var pool = Register(new Entity(this, type, (type == "VirtualApp" ? "resgroup-v" : "resgroup-") + ++seq) { Owner = owner }, name, parent);
            pool.Props = () => P("owner", owner.Ref, "resourcePool", Refs(pool.Children.Where(c => !(c is Vm))), "vm", Refs(objects.Values.OfType<Vm>().Where(v => v.Pool == pool)));
            return pool;
        }

        /// <summary>The object a reference names; an unknown reference is the server's ManagedObjectNotFound.</summary>
        internal Entity Get(ManagedObjectReference r)
        {
            if (r != null && objects.TryGetValue(r.Value ?? string.Empty, out var e) && e.Ref.type == r.type)
            {
                return e;
            }

            throw Fault(new ManagedObjectNotFound { obj = r }, $"The object '{r?.type}:{r?.Value}' has already been deleted or has not been completely created");
        }

        internal T Get<T>(ManagedObjectReference r) where T : Entity
        {
            return Get(r) as T ?? throw Fault(new InvalidArgument { invalidProperty = "_this" }, $"The object '{r.type}:{r.Value}' does not support this operation.");
        }

        internal string NewUuid()
        {
            var n = ++seq;
            return $"5000{n:x4}-{n % 0x10000:x4}-4{n % 0x1000:x3}-8000-{n:x12}";
        }

        internal static Dictionary<string, object> P(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                d[(string)pairs[i]] = pairs[i + 1];
            }

            return d;
        }

        internal static ManagedObjectReference[] Refs(IEnumerable<Entity> entities) => entities.Select(e => e.Ref).ToArray();

        /// <summary>The datastore name of "[name] path", or null.</summary>
        internal static string DatastoreName(string path)
        {
            return path != null && path.StartsWith("[") && path.IndexOf(']') > 0 ? path.Substring(1, path.IndexOf(']') - 1) : null;
        }

        /// <summary>A fault as the web-service proxy throws it: FaultException&lt;T&gt;, T the fault's own class.</summary>
        internal static FaultException Fault(MethodFault fault, string message)
        {
            return (FaultException)Activator.CreateInstance(typeof(FaultException<>).MakeGenericType(fault.GetType()), fault, new FaultReason(message));
        }
    }
}
