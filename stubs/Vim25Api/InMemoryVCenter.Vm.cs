// In-memory stand-in for a vCenter server (a server that commands other machines, not rebuilt),
// for the library's example and tests. This file: a virtual machine of the inventory, the handle
// that lays it out, and the properties the server computes for it (config, runtime, guest, summary,
// layout, snapshot tree, datastores).
namespace Vim25Api
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class InMemoryVCenter
    {
        /// <summary>
        /// A virtual machine, and the handle that lays it out. A new VM has "[ds] name/name.vmx", config
        /// version "vmx-13", 1 CPU, 1024 MB, is powered off, connected, without tools, and has a PCI
        /// controller (key 100), IDE controllers 200 and 201, an SIO controller 400 (for floppy drives)
        /// and an LSI Logic SCSI controller 1000 on bus 0.
        /// The Set* methods return the VM for chaining; the Add* device methods return the new device key.
        /// </summary>
        public class Vm : Entity
        {
            internal Vm(InMemoryVCenter vc, string value, Host host, Entity pool) : base(vc, "VirtualMachine", value)
            {
                Host = host;
                Pool = pool;
                Props = ComputeProps;
            }

            /// <summary>The VM's configuration as the server keeps it (read it again after a reconfigure or revert).</summary>
            public VirtualMachineConfigInfo Config { get; internal set; }

            /// <summary>The VM's runtime state: power and connection state, host, pending question.</summary>
            public VirtualMachineRuntimeInfo Runtime { get; } = new VirtualMachineRuntimeInfo();

            /// <summary>Whether MountToolsInstaller has mounted the tools installer.</summary>
            public bool ToolsInstallerMounted { get; internal set; }

            /// <summary>The choice key that AnswerVM gave to the VM's last question.</summary>
            public string Answer { get; internal set; }

            internal Host Host { get; set; }

            internal Entity Pool { get; set; }

            internal VirtualMachineToolsStatus Tools { get; set; } = VirtualMachineToolsStatus.toolsNotInstalled;

            internal string GuestHostName { get; set; }

            internal Dictionary<string, string[]> GuestIps { get; } = new Dictionary<string, string[]>();

            internal Dictionary<string, bool> GuestDhcp { get; } = new Dictionary<string, bool>();

            internal Dictionary<string, string[]> GuestDns { get; } = new Dictionary<string, string[]>();

            internal Dictionary<int, List<string>> Chains { get; set; } = new Dictionary<int, List<string>>();

            internal List<string> Unconsolidated { get; } = new List<string>();

            internal List<Snap> Roots { get; } = new List<Snap>();

            internal Snap Current { get; set; }

            internal VirtualMachineQuestionInfo PendingQuestion { get; set; }

            internal TaskEntity WaitingTask { get; set; }

            internal Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>();

            internal SortedDictionary<string, GuestEntry> GuestFiles { get; } = new SortedDictionary<string, GuestEntry>(StringComparer.Ordinal);

            internal List<GuestProcessInfo> Processes { get; } = new List<GuestProcessInfo>();

            internal Dictionary<string, string> Environment { get; } = new Dictionary<string, string>();

            internal List<ChangedArea> Changes { get; } = new List<ChangedArea>();

            internal bool ToolsRunning => Runtime.powerState == VirtualMachinePowerState.poweredOn && (Tools == VirtualMachineToolsStatus.toolsOk || Tools == VirtualMachineToolsStatus.toolsOld);

            internal string Folder => VmFiles.vmPathName.Substring(0, VmFiles.vmPathName.LastIndexOf('/') + 1);

            /// <summary>The VM's .vmx path and its log, snapshot and suspend directories.</summary>
            public VirtualMachineFileInfo VmFiles { get; internal set; }

            // ------------------------------------------------------------ layout API

            public Vm SetPowerState(VirtualMachinePowerState state)
            {
                Runtime.powerState = state;
                Runtime.bootTime = state == VirtualMachinePowerState.poweredOn ? DateTime.UtcNow : (DateTime?)null;
                return this;
            }

            public Vm SetConnectionState(VirtualMachineConnectionState state)
            {
                Runtime.connectionState = state;
                return this;
            }

            public Vm SetTemplate(bool template = true)
            {
                Config.template = template;
                return this;
            }

            /// <summary>Sets the guest OS id; the full name defaults to the server's name for that id.</summary>
            public Vm SetGuestOs(string guestId, string fullName = null)
            {
                Config.guestId = guestId;
                Config.guestFullName = fullName ?? GuestFullName(guestId);
                return this;
            }

            /// <summary>The tools status the guest shows while the VM is powered on (off, it shows toolsNotRunning).</summary>
            public Vm SetTools(VirtualMachineToolsStatus status)
            {
                Tools = status;
                return this;
            }

            /// <summary>The host name the guest reports while its tools run.</summary>
            public Vm SetGuestHostName(string hostName)
            {
                GuestHostName = hostName;
                return this;
            }

            public Vm SetHardware(int numCpu, int memoryMB, int coresPerSocket = 1)
            {
                Config.hardware.numCPU = numCpu;
                Config.hardware.memoryMB = memoryMB;
                Config.hardware.numCoresPerSocket = coresPerSocket;
                return this;
            }

            public Vm SetExtraConfig(string key, string value)
            {
                MergeExtraConfig(new[] { new OptionValue { key = key, value = value } });
                return this;
            }

            public Vm SetChangeTracking(bool enabled = true)
            {
                Config.changeTrackingEnabled = enabled;
                return this;
            }

            /// <summary>A question that the next power-on raises; the power-on task runs until AnswerVM answers it.</summary>
            public Vm SetQuestion(string id, string text, params string[] choices) => SetQuestion(id, text, 0, choices);

            /// <summary>A question whose default is the choice at defaultIndex; the choice keys are "0", "1", ...</summary>
            public Vm SetQuestion(string id, string text, int defaultIndex, params string[] choices)
            {
                PendingQuestion = new VirtualMachineQuestionInfo
                {
                    id = id,
                    text = text,
                    choice = new ChoiceOption { defaultIndex = defaultIndex, choiceInfo = choices.Select((c, i) => new ElementDescription { key = i.ToString(), label = c, summary = c }).ToArray() },
                };
                return this;
            }

            public int AddScsiController(int busNumber, string type = "VirtualLsiLogicController", VirtualSCSISharing sharing = VirtualSCSISharing.noSharing)
            {
                var c = (VirtualSCSIController)Activator.CreateInstance(typeof(VirtualSCSIController).Assembly.GetType("Vim25Api." + type, true));
                c.busNumber = busNumber;
                c.sharedBus = sharing;
                c.controllerKey = 100;
                return Attach(c).key;
            }

            public int AddSataController(int busNumber) => Attach(new VirtualAHCIController { busNumber = busNumber, controllerKey = 100 }).key;

            /// <summary>
            /// Adds a disk and its file on the datastore. The file defaults to "[ds] name/name.vmdk" (then
            /// "name_1.vmdk", ...); an existing file is attached as it is, keeping its uuid.
            /// </summary>
            public int AddDisk(long capacityKB, int controllerKey = 1000, string fileName = null, string uuid = null, string diskMode = "persistent", bool thin = false)
            {
                fileName = fileName ?? Vc.FreeDiskName(this, DatastoreName(VmFiles.vmPathName));
                var backing = new VirtualDiskFlatVer2BackingInfo { fileName = fileName, diskMode = diskMode, thinProvisioned = thin, thinProvisionedSpecified = true, uuid = uuid ?? (Vc.Files.TryGetValue(fileName, out var u) && u != string.Empty ? u : Vc.NewUuid()) };
                Vc.Files[fileName] = backing.uuid;
                var disk = Attach(new VirtualDisk { controllerKey = controllerKey, capacityInKB = capacityKB, capacityInBytes = capacityKB * 1024, backing = backing });
                Chains[disk.key] = new List<string> { fileName };
                return disk.key;
            }

            public int AddFloppy()
            {
                return Attach(new VirtualFloppy
                {
                    controllerKey = 400,
                    backing = new VirtualFloppyRemoteDeviceBackingInfo { deviceName = string.Empty },
                    connectable = new VirtualDeviceConnectInfo { allowGuestControl = true },
                }).key;
            }

            public int AddCdrom(int controllerKey = 200)
            {
                return Attach(new VirtualCdrom
                {
                    controllerKey = controllerKey,
                    backing = new VirtualCdromRemotePassthroughBackingInfo { deviceName = string.Empty, exclusive = false },
                    connectable = new VirtualDeviceConnectInfo { allowGuestControl = true },
                }).key;
            }

            /// <summary>Adds a VMXNET3 adapter on the network; while the tools run, the guest reports it with these IPs.</summary>
            public int AddNic(string network, string macAddress, params string[] ips)
            {
                GuestIps[macAddress] = ips;
                return Attach(new VirtualVmxnet3
                {
                    controllerKey = 100,
                    macAddress = macAddress,
                    addressType = "manual",
                    backing = new VirtualEthernetCardNetworkBackingInfo { deviceName = network },
                    connectable = new VirtualDeviceConnectInfo { connected = true, startConnected = true },
                }).key;
            }

            /// <summary>How the guest configures the adapter with this MAC address: DHCP on or off, and its DNS servers.</summary>
            public Vm SetGuestNicConfig(string macAddress, bool dhcp, params string[] dnsServers)
            {
                GuestDhcp[macAddress] = dhcp;
                GuestDns[macAddress] = dnsServers;
                return this;
            }

            /// <summary>Takes a snapshot as CreateSnapshot_Task does (delta disks, current snapshot), without a task.</summary>
            public ManagedObjectReference TakeSnapshot(string name, string description = "", bool memory = false, bool quiesce = false)
            {
                return Vc.TakeSnapshot(this, name, description, memory, quiesce).Ref;
            }

            public Vm AddGuestAccount(string userName, string password)
            {
                Accounts[userName] = password;
                return this;
            }

            /// <summary>Adds a file (or, for a path ending in '/' or '\', a directory) and its parent directories to the guest.</summary>
            public Vm AddGuestFile(string path, long size = 0)
            {
                Vc.MakeGuestEntry(this, path, !(path.EndsWith("/") || path.EndsWith("\\")), size, true);
                return this;
            }

            public long AddGuestProcess(string name, string cmdLine, string owner = "root")
            {
                var pid = Processes.Select(p => p.pid).DefaultIfEmpty(1000).Max() + 1;
                Processes.Add(new GuestProcessInfo { pid = pid, name = name, cmdLine = cmdLine, owner = owner, startTime = DateTime.UtcNow });
                return pid;
            }

            public Vm SetGuestEnvironment(string name, string value)
            {
                Environment[name] = value;
                return this;
            }

            /// <summary>
            /// Records an area of a disk written in the change epoch labelled changeId. QueryChangedDiskAreas
            /// with "*" returns every recorded area; with a label, the areas recorded after its last area;
            /// with a snapshot, only the areas recorded before that snapshot was taken count.
            /// </summary>
            public Vm AddChangedArea(int diskKey, long start, long length, string changeId)
            {
                Changes.Add(new ChangedArea { Disk = diskKey, Start = start, Length = length, ChangeId = changeId });
                return this;
            }

            // ------------------------------------------------------------ server side

            internal void Init(string instanceUuid, string vmPathName)
            {
                Config = new VirtualMachineConfigInfo
                {
                    name = Name,
                    uuid = Vc.NewUuid(),
                    instanceUuid = instanceUuid,
                    version = "vmx-13",
                    guestId = "otherGuest64",
                    guestFullName = GuestFullName("otherGuest64"),
                    firmware = "bios",
                    hardware = new VirtualHardware { numCPU = 1, numCoresPerSocket = 1, memoryMB = 1024, device = new VirtualDevice[0] },
                    extraConfig = new OptionValue[0],
                };
                VmFiles = new VirtualMachineFileInfo { vmPathName = vmPathName };
                VmFiles.logDirectory = VmFiles.snapshotDirectory = VmFiles.suspendDirectory = Folder;
                Runtime.powerState = VirtualMachinePowerState.poweredOff;
                Runtime.connectionState = VirtualMachineConnectionState.connected;
                Runtime.host = Host.Ref;
                Vc.Files[vmPathName] = string.Empty;
                Attach(new VirtualPCIController { key = 100, busNumber = 0 });
                Attach(new VirtualIDEController { key = 200, busNumber = 0 });
                Attach(new VirtualIDEController { key = 201, busNumber = 1 });
                Attach(new VirtualSIOController { key = 400, busNumber = 0 });
                AddScsiController(0);
            }

            internal IEnumerable<VirtualDevice> Devices => Config.hardware.device ?? new VirtualDevice[0];

            internal IEnumerable<VirtualDisk> Disks() => Devices.OfType<VirtualDisk>();

            internal List<string> Chain(VirtualDisk d)
            {
                if (!Chains.TryGetValue(d.key, out var chain))
                {
                    Chains[d.key] = chain = new List<string> { ((VirtualDeviceFileBackingInfo)d.backing).fileName };
                }

                return chain;
            }

            internal IEnumerable<Snap> AllSnapshots() => Roots.SelectMany(s => s.SelfAndDescendants());

            internal IEnumerable<Datastore> Datastores()
            {
                var names = Disks().Select(d => DatastoreName((d.backing as VirtualDeviceFileBackingInfo)?.fileName)).Concat(new[] { DatastoreName(VmFiles.vmPathName) });
                return Host.Dc.Datastores().Where(ds => names.Contains(ds.Name));
            }

            /// <summary>Adds a device as the server does: a real key for a missing or negative one, a free unit on its controller, a label.</summary>
            internal VirtualDevice Attach(VirtualDevice d)
            {
                var ctl = Devices.OfType<VirtualController>().FirstOrDefault(c => c.key == d.controllerKey);
                if (d.controllerKey != null && ctl == null)
                {
                    throw Fault(new InvalidArgument { invalidProperty = "controllerKey" }, $"Invalid controller key {d.controllerKey} for device {d.key}.");
                }

                if (ctl != null && !(ctl is VirtualPCIController))
                {
                    var used = Devices.Where(x => x.controllerKey == ctl.key).Select(x => x.unitNumber).ToList();
                    int slots = ctl is VirtualSCSIController ? 16 : ctl is VirtualSATAController ? 30 : 2;
                    if (d.unitNumber == null)
                    {
                        d.unitNumber = Enumerable.Range(0, slots).Where(u => !(ctl is VirtualSCSIController && u == 7) && !used.Contains(u)).Cast<int?>().FirstOrDefault()
                            ?? throw Fault(new InvalidArgument { invalidProperty = "unitNumber" }, $"No free slot on controller {ctl.key}.");
                    }
                    else if (used.Contains(d.unitNumber) || d.unitNumber >= slots)
                    {
                        throw Fault(new InvalidArgument { invalidProperty = "unitNumber" }, $"Unit {d.unitNumber} of controller {ctl.key} is taken or out of range.");
                    }
                }

                if (d.key <= 0 || Devices.Any(x => x.key == d.key))
                {
                    d.key = FirstKey(d, ctl);
                    while (Devices.Any(x => x.key == d.key))
                    {
                        d.key++;
                    }
                }

                if (d is VirtualSCSIController scsi && scsi.scsiCtlrUnitNumber == null)
                {
                    scsi.scsiCtlrUnitNumber = 7;
                }

                d.deviceInfo = new Description { label = Label(d), summary = d is VirtualDisk disk ? disk.capacityInKB.ToString("N0") + " KB" : Label(d) };
                Config.hardware.device = Devices.Concat(new[] { d }).ToArray();
                RefreshControllers();
                return d;
            }

            internal void Detach(VirtualDevice d)
            {
                Config.hardware.device = Devices.Where(x => x != d).ToArray();
                Chains.Remove(d.key);
                RefreshControllers();
            }

            internal void RefreshControllers()
            {
                foreach (var c in Devices.OfType<VirtualController>())
                {
                    c.device = Devices.Where(x => x.controllerKey == c.key).Select(x => x.key).ToArray();
                }
            }

            internal void MergeExtraConfig(OptionValue[] options)
            {
                var merged = (Config.extraConfig ?? new OptionValue[0]).ToList();
                foreach (var o in options ?? new OptionValue[0])
                {
                    // Option keys, as in the .vmx file, ignore case.
                    merged.RemoveAll(x => string.Equals(x.key, o.key, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(o.value as string))
                    {
                        merged.Add(Clone(o));
                    }
                }

                Config.extraConfig = merged.ToArray();
            }

            private int FirstKey(VirtualDevice d, VirtualController ctl)
            {
                switch (d)
                {
                    case VirtualSCSIController c: return 1000 + c.busNumber;
                    case VirtualSATAController c: return 15000 + c.busNumber;
                    case VirtualIDEController c: return 200 + c.busNumber;
                    case VirtualPCIController _: return 100;
                    case VirtualEthernetCard _: return 4000;
                    case VirtualFloppy _: return 8000;
                }

                int unit = d.unitNumber ?? 0;
                return ctl is VirtualSCSIController ? 2000 + (ctl.key - 1000) * 16 + unit
                    : ctl is VirtualSATAController ? 16000 + (ctl.key - 15000) * 30 + unit
                    : ctl is VirtualIDEController ? 3000 + ctl.busNumber * 2 + unit : 9000;
            }

            private string Label(VirtualDevice d)
            {
                int Nth<T>() => Devices.OfType<T>().Count() + (d is T ? 1 : 0);
                switch (d)
                {
                    case VirtualSCSIController c: return "SCSI controller " + c.busNumber;
                    case VirtualSATAController c: return "SATA controller " + c.busNumber;
                    case VirtualIDEController c: return "IDE " + c.busNumber;
                    case VirtualPCIController c: return "PCI controller " + c.busNumber;
                    case VirtualSIOController c: return "SIO controller " + c.busNumber;
                    case VirtualDisk _: return "Hard disk " + Nth<VirtualDisk>();
                    case VirtualCdrom _: return "CD/DVD drive " + Nth<VirtualCdrom>();
                    case VirtualEthernetCard _: return "Network adapter " + Nth<VirtualEthernetCard>();
                    case VirtualFloppy _: return "Floppy drive " + Nth<VirtualFloppy>();
                    default: return d.GetType().Name + " " + d.key;
                }
            }

            private Dictionary<string, object> ComputeProps()
            {
                Config.name = Name;
                Config.datastoreUrl = Datastores().Select(ds => new VirtualMachineConfigInfoDatastoreUrlPair { name = ds.Name, url = ds.Url }).ToArray();
                var guest = Guest();
                var devices = Devices.ToList();
                // In this stub "layoutEx" is always null, unlike a real vCenter server, which
                // lists the VM's files and disk chains there. "capability" sets only
                // changeTrackingSupported, where the server also fills the VM's other capability
                // flags.
                return P(
                    "config", Config,
                    "runtime", Runtime,
                    "guest", guest,
                    "summary", new VirtualMachineSummary
                    {
                        runtime = Runtime,
                        guest = new VirtualMachineGuestSummary { guestId = Config.guestId, guestFullName = Config.guestFullName, toolsStatus = guest.toolsStatus, hostName = guest.hostName, ipAddress = guest.ipAddress },
                        config = new VirtualMachineConfigSummary
                        {
                            name = Name,
                            template = Config.template,
                            vmPathName = VmFiles.vmPathName,
                            memorySizeMB = Config.hardware.memoryMB,
                            numCpu = Config.hardware.numCPU,
                            numEthernetCards = devices.OfType<VirtualEthernetCard>().Count(),
                            numVirtualDisks = devices.OfType<VirtualDisk>().Count(),
                            uuid = Config.uuid,
                            instanceUuid = Config.instanceUuid,
                            guestId = Config.guestId,
                            guestFullName = Config.guestFullName,
                            annotation = Config.annotation,
                        },
                    },
                    "resourcePool", Pool.Ref,
                    "datastore", Refs(Datastores()),
                    "capability", new VirtualMachineCapability { changeTrackingSupported = string.CompareOrdinal(Config.version, "vmx-07") >= 0 },
                    "layout", new VirtualMachineFileLayout { disk = Disks().Select(d => new VirtualMachineFileLayoutDiskLayout { key = d.key, diskFile = Chain(d).ToArray() }).ToArray() },
                    "layoutEx", null,
                    "parent", Parent?.Ref.type == "VirtualApp" ? null : Parent?.Ref,
                    "parentVApp", Parent?.Ref.type == "VirtualApp" ? Parent.Ref : null,
                    "snapshot", Roots.Count == 0 ? null : new VirtualMachineSnapshotInfo { currentSnapshot = Current?.Ref, rootSnapshotList = Roots.Select(s => s.Tree()).ToArray() });
            }

            /// <summary>What the guest reports: only while the VM runs with its tools up does it show host name, IPs and NICs.</summary>
            private GuestInfo Guest()
            {
                bool on = Runtime.powerState == VirtualMachinePowerState.poweredOn;
                var nics = ToolsRunning
                    ? Devices.OfType<VirtualEthernetCard>().Select(n => new GuestNicInfo
                    {
                        network = (n.backing as VirtualDeviceDeviceBackingInfo)?.deviceName,
                        macAddress = n.macAddress,
                        connected = n.connectable?.connected ?? false,
                        deviceConfigId = n.key,
                        ipAddress = GuestIps.TryGetValue(n.macAddress ?? string.Empty, out var ips) ? ips : new string[0],
                        ipConfig = new NetIpConfigInfo { dhcp = new NetDhcpConfigInfo { ipv4 = new NetDhcpConfigInfoDhcpOptions { enable = GuestDhcp.TryGetValue(n.macAddress ?? string.Empty, out var dhcp) && dhcp } } },
                        dnsConfig = GuestDns.TryGetValue(n.macAddress ?? string.Empty, out var dns) ? new NetDnsConfigInfo { ipAddress = dns } : null,
                    }).ToArray()
                    : null;
                // toolsVersion is a fixed "12352" whenever tools are installed, where a real
                // vCenter server reports the version of the tools actually in the guest.
                // guestFamily turns every guest id that does not start with "win" into
                // "linuxGuest", where the server also reports families such as otherGuestFamily.
                return new GuestInfo
                {
                    toolsStatus = on || Tools == VirtualMachineToolsStatus.toolsNotInstalled ? Tools : VirtualMachineToolsStatus.toolsNotRunning,
                    toolsRunningStatus = ToolsRunning ? "guestToolsRunning" : "guestToolsNotRunning",
                    toolsVersion = Tools == VirtualMachineToolsStatus.toolsNotInstalled ? "0" : "12352",
                    guestFamily = (Config.guestId ?? string.Empty).StartsWith("win") ? "windowsGuest" : "linuxGuest",
                    hostName = ToolsRunning ? GuestHostName : null,
                    ipAddress = nics?.SelectMany(n => n.ipAddress).FirstOrDefault(),
                    net = nics,
                };
            }

            private static string GuestFullName(string guestId)
            {
                var names = new Dictionary<string, string>
                {
                    ["windows9Server64Guest"] = "Microsoft Windows Server 2016 or later (64-bit)",
                    ["windows2019srv_64Guest"] = "Microsoft Windows Server 2019 (64-bit)",
                    ["windows9_64Guest"] = "Microsoft Windows 10 (64-bit)",
                    ["centos7_64Guest"] = "CentOS 7 (64-bit)",
                    ["rhel8_64Guest"] = "Red Hat Enterprise Linux 8 (64-bit)",
                    ["ubuntu64Guest"] = "Ubuntu Linux (64-bit)",
                    ["otherGuest64"] = "Other (64-bit)",
                };
                // Only these seven guest ids have a full name in this stub: any other id comes
                // back as the id itself, and null gives null. A real vCenter server has a
                // descriptive full name for each guest id it supports.
                return guestId != null && names.TryGetValue(guestId, out var n) ? n : guestId;
            }
        }

        /// <summary>A snapshot of a VM: the config and disk chains it keeps, and its place in the snapshot tree.</summary>
        internal class Snap : Entity
        {
            internal Snap(InMemoryVCenter vc, string value, Vm vm) : base(vc, "VirtualMachineSnapshot", value)
            {
                Vm = vm;
                Props = () => P("config", Config, "childSnapshot", Refs(Kids), "vm", Vm.Ref);
            }

            internal Vm Vm { get; }

            internal Snap ParentSnap { get; set; }

            internal List<Snap> Kids { get; } = new List<Snap>();

            internal int Id { get; set; }

            internal string Description { get; set; }

            internal DateTime Created { get; set; }

            internal VirtualMachinePowerState State { get; set; }

            internal bool Memory { get; set; }

            internal bool Quiesced { get; set; }

            internal VirtualMachineConfigInfo Config { get; set; }

            internal Dictionary<int, List<string>> Chains { get; set; }

            /// <summary>How many changed areas the VM had recorded when the snapshot was taken.</summary>
            internal int ChangeCount { get; set; }

            internal IEnumerable<Snap> SelfAndDescendants() => new[] { this }.Concat(Kids.SelectMany(k => k.SelfAndDescendants()));

            internal VirtualMachineSnapshotTree Tree() => new VirtualMachineSnapshotTree
            {
                snapshot = Ref,
                vm = Vm.Ref,
                name = Name,
                description = Description,
                id = Id,
                createTime = Created,
                state = State,
                quiesced = Quiesced,
                childSnapshotList = Kids.Select(k => k.Tree()).ToArray(),
            };
        }

        /// <summary>A file or directory in a guest.</summary>
        internal class GuestEntry
        {
            internal bool IsFile { get; set; }

            internal long Size { get; set; }

            internal DateTime Modified { get; set; }
        }

        /// <summary>An area of a disk written in a change epoch.</summary>
        internal class ChangedArea
        {
            internal int Disk { get; set; }

            internal long Start { get; set; }

            internal long Length { get; set; }

            internal string ChangeId { get; set; }
        }
    }
}
