// In-memory stand-in for a vCenter server (a server that commands other machines, not rebuilt),
// for the library's example and tests. This file: tasks and task collectors, and the VM operations
// (reconfigure, power, upgrade, snapshots, question, unregister/register, destroy, reload).
namespace Vim25Api
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;

    public partial class InMemoryVCenter
    {
        private const int MaxCollectorsPerSession = 32;
        private static readonly object StillRunning = new object();
        private readonly List<TaskEntity> tasks = new List<TaskEntity>();

        // ------------------------------------------------------------------ tasks

        internal class TaskEntity : Entity
        {
            internal TaskEntity(InMemoryVCenter vc, string value) : base(vc, "Task", value)
            {
                Props = () => P("info", Info);
            }

            internal TaskInfo Info { get; set; }

            internal Entity Target { get; set; }
        }

        private class Collector : Entity
        {
            internal Collector(InMemoryVCenter vc, string value) : base(vc, "TaskHistoryCollector", value)
            {
                Props = () => P("filter", Filter);
            }

            internal TaskFilterSpec Filter { get; set; }

            internal int Position { get; set; }
        }

        /// <summary>Records a task on the entity and runs its work: a fault ends it in error, StillRunning leaves it running.</summary>
        private TaskEntity RunTask(Entity entity, string method, string descriptionId, Func<TaskEntity, object> work)
        {
            var t = new TaskEntity(this, "task-" + ++seq) { Target = entity };
            objects[t.Ref.Value] = t;
            tasks.Add(t);
            t.Info = new TaskInfo
            {
                key = t.Ref.Value,
                task = t.Ref,
                name = method,
                descriptionId = descriptionId,
                entity = entity.Ref,
                entityName = entity.Name,
                state = TaskInfoState.running,
                queueTime = DateTime.UtcNow,
                startTime = DateTime.UtcNow,
            };
            // The work runs at once, on the caller's thread, so the task is finished by the time
            // its reference is returned, except when the work returns StillRunning; a vCenter task
            // is returned while queued or running and completes later.
            try
            {
                var result = work(t);
                if (result != StillRunning)
                {
                    Succeed(t, result);
                }
            }
            catch (FaultException fe)
            {
                FailTask(t, fe);
            }

            return t;
        }

        private static void Succeed(TaskEntity t, object result)
        {
            t.Info.state = TaskInfoState.success;
            t.Info.result = result;
            t.Info.completeTime = DateTime.UtcNow;
        }

        private static void FailTask(TaskEntity t, FaultException fe)
        {
            t.Info.state = TaskInfoState.error;
            t.Info.error = new LocalizedMethodFault { fault = (MethodFault)fe.GetType().GetProperty("Detail")?.GetValue(fe), localizedMessage = fe.Message };
            t.Info.completeTime = DateTime.UtcNow;
        }

        public void SetTaskDescription(ManagedObjectReference _this, LocalizableMessage description)
        {
            Get<TaskEntity>(_this).Info.description = Clone(description);
        }

        public ManagedObjectReference CreateCollectorForTasks(ManagedObjectReference _this, TaskFilterSpec filter)
        {
            Get(_this);
            if (filter?.entity?.entity != null)
            {
                Get(filter.entity.entity);
            }

            // Like the server, a session holds a limited number of history collectors until it
            // destroys some.
            var prefix = "session[" + (session?.key ?? "anonymous") + "]";
            if (objects.Values.OfType<Collector>().Count(x => x.Ref.Value.StartsWith(prefix)) >= MaxCollectorsPerSession)
            {
                throw Fault(new InvalidState(), "The session already has " + MaxCollectorsPerSession + " history collectors.");
            }

            var c = new Collector(this, prefix + "task-collector-" + ++seq) { Filter = Clone(filter) ?? new TaskFilterSpec() };
            objects[c.Ref.Value] = c;
            return c.Ref;
        }

        public void DestroyCollector(ManagedObjectReference _this)
        {
            objects.Remove(Get<Collector>(_this).Ref.Value);
        }

        /// <summary>Reads the collector's next tasks, oldest first; an exhausted collector returns no array, as on the wire.</summary>
        public ReadNextTasksResponse ReadNextTasks(ReadNextTasksRequest request)
        {
            var c = Get<Collector>(request._this);
            var page = new List<TaskInfo>();
            while (c.Position < tasks.Count && page.Count < request.maxCount)
            {
                var t = tasks[c.Position++];
                if (Matches(c.Filter, t))
                {
                    page.Add(Clone(t.Info));
                }
            }

            return new ReadNextTasksResponse { returnval = page.Count == 0 ? null : page.ToArray() };
        }

        private bool Matches(TaskFilterSpec f, TaskEntity t)
        {
            // Only the state list and the entity of the filter are applied; the other criteria of
            // TaskFilterSpec, such as time and userName, are not checked here, unlike the server,
            // which uses them to select tasks.
            if (f.state != null && f.state.Length > 0 && !f.state.Contains(t.Info.state))
            {
                return false;
            }

            if (f.entity?.entity == null)
            {
                return true;
            }

            var e = objects.TryGetValue(f.entity.entity.Value, out var found) ? found : null;
            bool self = t.Target == e, below = e != null && t.Target.IsUnder(e);
            switch (f.entity.recursion)
            {
                case TaskFilterSpecRecursionOption.self: return self;
                case TaskFilterSpecRecursionOption.children: return below;
                default: return self || below;
            }
        }

        // ------------------------------------------------------------------ reconfigure

        public ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec)
        {
            var vm = Get<Vm>(_this);
            CheckPrivileges(vm, ReconfigurePrivileges(spec));
            return RunTask(vm, "ReconfigVM_Task", "VirtualMachine.reconfigure", _ =>
            {
                var config = Clone(vm.Config);
                var chains = vm.Chains.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
                var files = new Dictionary<string, string>(Files);
                try
                {
                    Reconfigure(vm, spec);
                }
                catch (FaultException)
                {
                    vm.Config = config;
                    vm.Chains = chains;
                    Files.Clear();
                    foreach (var kv in files)
                    {
                        Files[kv.Key] = kv.Value;
                    }

                    throw;
                }

                return null;
            }).Ref;
        }

        private void Reconfigure(Vm vm, VirtualMachineConfigSpec spec)
        {
            var keys = new Dictionary<int, int>();
            foreach (var change in spec.deviceChange ?? new VirtualDeviceConfigSpec[0])
            {
                var dev = Clone(change.device) ?? throw Fault(new InvalidArgument { invalidProperty = "deviceChange.device" }, "A device change has no device.");
                var old = vm.Devices.FirstOrDefault(d => d.key == dev.key);
                bool create = change.fileOperation == VirtualDeviceConfigSpecFileOperation.create;
                if (change.operation != VirtualDeviceConfigSpecOperation.add && old == null)
                {
                    throw Fault(new InvalidArgument { invalidProperty = "deviceChange.device.key" }, $"The device '{dev.key}' is not on the virtual machine.");
                }

                if (change.operation == VirtualDeviceConfigSpecOperation.add)
                {
                    if (dev.controllerKey != null && keys.TryGetValue(dev.controllerKey.Value, out var realController))
                    {
                        dev.controllerKey = realController;
                    }

                    var tempKey = dev.key;
                    if (dev is VirtualDisk disk)
                    {
                        PrepareDiskFile(vm, disk, create);
                    }

                    vm.Attach(dev);
                    keys[tempKey] = dev.key;
                    if (dev is VirtualDisk added)
                    {
                        vm.Chains[added.key] = new List<string> { ((VirtualDeviceFileBackingInfo)added.backing).fileName };
                    }
                }
                else if (change.operation == VirtualDeviceConfigSpecOperation.remove)
                {
                    if (old is VirtualDisk d && change.fileOperation == VirtualDeviceConfigSpecFileOperation.destroy)
                    {
                        vm.Chain(d).ForEach(f => Files.Remove(f));
                    }

                    vm.Detach(old);
                }
                else
                {
                    dev.controllerKey = old.controllerKey;
                    dev.unitNumber = old.unitNumber;
                    dev.deviceInfo = old.deviceInfo;
                    var oldFile = (old.backing as VirtualDeviceFileBackingInfo)?.fileName;
                    if (dev is VirtualDisk disk && (disk.backing as VirtualDeviceFileBackingInfo)?.fileName != oldFile)
                    {
                        PrepareDiskFile(vm, disk, create);
                        vm.Chains[disk.key] = new List<string> { ((VirtualDeviceFileBackingInfo)disk.backing).fileName };
                    }

                    vm.Config.hardware.device = vm.Devices.Select(x => x == old ? dev : x).ToArray();
                    vm.RefreshControllers();
                }
            }

            // Of the spec's top-level settings only name, CPU count, cores per socket, memory,
            // guest id, extra config and file paths take effect; others, such as annotation, are
            // ignored here, whereas the server applies them.
            if (!string.IsNullOrEmpty(spec.name))
            {
                vm.Name = spec.name;
            }

            vm.Config.hardware.numCPU = spec.numCPUs ?? vm.Config.hardware.numCPU;
            vm.Config.hardware.numCoresPerSocket = spec.numCoresPerSocket ?? vm.Config.hardware.numCoresPerSocket;
            vm.Config.hardware.memoryMB = (int?)spec.memoryMB ?? vm.Config.hardware.memoryMB;
            if (!string.IsNullOrEmpty(spec.guestId))
            {
                vm.SetGuestOs(spec.guestId);
            }

            vm.MergeExtraConfig(spec.extraConfig);
            var f = spec.files;
            if (f != null)
            {
                vm.VmFiles.vmPathName = f.vmPathName ?? vm.VmFiles.vmPathName;
                vm.VmFiles.logDirectory = f.logDirectory ?? vm.VmFiles.logDirectory;
                vm.VmFiles.snapshotDirectory = f.snapshotDirectory ?? vm.VmFiles.snapshotDirectory;
                vm.VmFiles.suspendDirectory = f.suspendDirectory ?? vm.VmFiles.suspendDirectory;
            }
        }

        /// <summary>The privileges a reconfigure needs: one for each kind of change the spec makes.</summary>
        private static IEnumerable<string> ReconfigurePrivileges(VirtualMachineConfigSpec spec)
        {
            var changes = new List<string>();
            foreach (var change in spec.deviceChange ?? new VirtualDeviceConfigSpec[0])
            {
                changes.Add(change.operation == VirtualDeviceConfigSpecOperation.edit ? "EditDevice"
                    : !(change.device is VirtualDisk) ? "AddRemoveDevice"
                    : change.operation == VirtualDeviceConfigSpecOperation.remove ? "RemoveDisk"
                    : change.fileOperation == VirtualDeviceConfigSpecFileOperation.create ? "AddNewDisk" : "AddExistingDisk");
            }

            changes.Add(string.IsNullOrEmpty(spec.name) ? null : "Rename");
            changes.Add(spec.numCPUs == null && spec.numCoresPerSocket == null ? null : "CPUCount");
            changes.Add(spec.memoryMB == null ? null : "Memory");
            changes.Add(spec.extraConfig == null || spec.extraConfig.Length == 0 ? null : "AdvancedConfig");
            changes.Add(string.IsNullOrEmpty(spec.guestId) && spec.files == null ? null : "Settings");
            return changes.Where(c => c != null).Distinct().Select(c => "VirtualMachine.Config." + c);
        }

        /// <summary>Creates the disk's file (FileAlreadyExists when it is there) or checks that the file it names exists (InvalidDeviceBacking).</summary>
        private void PrepareDiskFile(Vm vm, VirtualDisk disk, bool create)
        {
            var b = disk.backing as VirtualDeviceFileBackingInfo ?? throw Fault(new InvalidDeviceBacking(), "Invalid device backing: a disk needs a file backing.");
            var flat = b as VirtualDiskFlatVer2BackingInfo;
            if (create)
            {
                if (string.IsNullOrWhiteSpace(b.fileName) || b.fileName.Trim().EndsWith("]"))
                {
                    b.fileName = FreeDiskName(vm, DatastoreName(b.fileName?.Trim()) ?? DatastoreName(vm.VmFiles.vmPathName));
                }

                if (vm.Host.Dc.Datastores().All(ds => ds.Name != DatastoreName(b.fileName)))
                {
                    throw Fault(new InvalidDatastore(), $"The datastore of '{b.fileName}' is not valid here.");
                }

                if (Files.ContainsKey(b.fileName))
                {
                    throw Fault(new FileAlreadyExists { file = b.fileName }, $"Cannot complete the operation because the file or folder {b.fileName} already exists");
                }

                if (flat != null && string.IsNullOrEmpty(flat.uuid))
                {
                    flat.uuid = NewUuid();
                }

                Files[b.fileName] = flat?.uuid ?? string.Empty;
            }
            else if (!Files.ContainsKey(b.fileName ?? string.Empty))
            {
                throw Fault(new InvalidDeviceBacking(), $"The file '{b.fileName}' of the disk backing was not found.");
            }
            else if (flat != null && string.IsNullOrEmpty(flat.uuid))
            {
                flat.uuid = Files[b.fileName];
            }
        }

        internal string FreeDiskName(Vm vm, string datastore)
        {
            var stem = $"[{datastore}] {vm.Name}/{vm.Name}";
            return Enumerable.Range(0, 1000).Select(i => i == 0 ? stem + ".vmdk" : $"{stem}_{i}.vmdk").First(n => !Files.ContainsKey(n));
        }

        // ------------------------------------------------------------------ power

        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
        {
            var vm = Get<Vm>(_this);
            var target = host == null ? vm.Host : Get<Host>(host);
            if (vm.Config.template)
            {
                throw Fault(new NotSupported(), "The operation is not supported on a template.");
            }

            if (vm.Runtime.connectionState != VirtualMachineConnectionState.connected || target.PowerState != HostSystemPowerState.poweredOn || target.InMaintenanceMode)
            {
                throw Fault(new InvalidState(), "The operation is not allowed in the current connection state of the virtual machine or of its host.");
            }

            CheckPower(vm, VirtualMachinePowerState.poweredOff);
            return RunTask(vm, "PowerOnVM_Task", "VirtualMachine.powerOn", task =>
            {
                if (!Files.ContainsKey(vm.VmFiles.vmPathName))
                {
                    throw Fault(new FileNotFound { file = vm.VmFiles.vmPathName }, $"File {vm.VmFiles.vmPathName} was not found");
                }

                vm.Host = target;
                vm.Runtime.host = target.Ref;
                if (vm.PendingQuestion == null)
                {
                    vm.SetPowerState(VirtualMachinePowerState.poweredOn);
                    return null;
                }

                vm.Runtime.question = vm.PendingQuestion;
                vm.PendingQuestion = null;
                vm.WaitingTask = task;
                return StillRunning;
            }).Ref;
        }

        public void AnswerVM(ManagedObjectReference _this, string questionId, string answerChoice)
        {
            var vm = Get<Vm>(_this);
            var q = vm.Runtime.question;
            if (q == null || q.id != questionId)
            {
                throw Fault(new InvalidArgument { invalidProperty = "questionId" }, $"The virtual machine has no question '{questionId}'.");
            }

            if (q.choice?.choiceInfo == null || q.choice.choiceInfo.All(c => c.key != answerChoice))
            {
                throw Fault(new InvalidArgument { invalidProperty = "answerChoice" }, $"'{answerChoice}' is not a choice of question '{questionId}'.");
            }

            vm.Runtime.question = null;
            vm.Answer = answerChoice;
            vm.SetPowerState(VirtualMachinePowerState.poweredOn);
            if (vm.WaitingTask != null)
            {
                Succeed(vm.WaitingTask, null);
                vm.WaitingTask = null;
            }
        }

        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this)
        {
            var vm = Get<Vm>(_this);
            CheckPower(vm, VirtualMachinePowerState.poweredOn);
            return RunTask(vm, "PowerOffVM_Task", "VirtualMachine.powerOff", _ =>
            {
                vm.SetPowerState(VirtualMachinePowerState.poweredOff);
                return null;
            }).Ref;
        }

        public void ShutdownGuest(ManagedObjectReference _this)
        {
            var vm = Get<Vm>(_this);
            CheckPower(vm, VirtualMachinePowerState.poweredOn);
            if (!vm.ToolsRunning)
            {
                throw Fault(new ToolsUnavailable(), "Cannot complete operation because VMware Tools is not running in this virtual machine.");
            }

            // The power state changes at once here; on the server ShutdownGuest returns as soon as
            // the request reaches the guest, and the machine powers off later.
            vm.SetPowerState(VirtualMachinePowerState.poweredOff);
        }

        public void MountToolsInstaller(ManagedObjectReference _this)
        {
            var vm = Get<Vm>(_this);
            if (vm.Runtime.powerState != VirtualMachinePowerState.poweredOn)
            {
                throw Fault(new InvalidState(), "The operation is not allowed in the current state: the virtual machine is not powered on.");
            }

            vm.ToolsInstallerMounted = true;
        }

        private static void CheckPower(Vm vm, VirtualMachinePowerState needed)
        {
            if (vm.Runtime.powerState != needed)
            {
                throw Fault(new InvalidPowerState(), $"The attempted operation cannot be performed in the current state ({vm.Runtime.powerState}).");
            }
        }

        public ManagedObjectReference UpgradeVM_Task(ManagedObjectReference _this, string version)
        {
            var vm = Get<Vm>(_this);
            CheckPower(vm, VirtualMachinePowerState.poweredOff);
            return RunTask(vm, "UpgradeVM_Task", "VirtualMachine.upgradeVirtualHardware", _ =>
            {
                var newest = new[] { "8.0.2:21", "8.0:20", "7.0.2:19", "7.0.3:19", "7.0.1:18", "7.0:17", "6.7:14", "6.5:13", "6.0:11", "5.5:10", "5.1:9", "5.0:8", ":7" }
                    .Select(s => s.Split(':')).First(s => vm.Host.Version.StartsWith(s[0]))[1];
                int target = int.Parse((version ?? "vmx-" + newest).Replace("vmx-", string.Empty)), current = int.Parse(vm.Config.version.Replace("vmx-", string.Empty));
                if (target > int.Parse(newest))
                {
                    throw Fault(new NotSupported(), $"The host does not support virtual hardware version {version}.");
                }

                if (current >= target)
                {
                    throw Fault(new AlreadyUpgraded(), "Virtual machine compatibility is already up-to-date.");
                }

                vm.Config.version = $"vmx-{target:00}";
                return null;
            }).Ref;
        }

        // ------------------------------------------------------------------ snapshots

        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce)
        {
            var vm = Get<Vm>(_this);
            return RunTask(vm, "CreateSnapshot_Task", "VirtualMachine.createSnapshot", _ =>
            {
                var max = vm.Config.extraConfig?.FirstOrDefault(o => o.key == "snapshot.maxSnapshots")?.value as string;
                if (vm.AllSnapshots().Count() >= (int.TryParse(max, out var m) ? m : 32))
                {
                    throw Fault(new SnapshotFault(), "An error occurred while taking a snapshot: Exceeded the maximum number of permitted snapshots.");
                }

                if (quiesce && vm.Runtime.powerState == VirtualMachinePowerState.poweredOn && !vm.ToolsRunning)
                {
                    throw Fault(new ToolsUnavailable(), "Cannot quiesce: VMware Tools is not running in this virtual machine.");
                }

                return TakeSnapshot(vm, name, description, memory, quiesce).Ref;
            }).Ref;
        }

        /// <summary>Records the VM's config and disk chains in a new current snapshot, then puts a new delta file on top of each disk.</summary>
        internal Snap TakeSnapshot(Vm vm, string name, string description, bool memory, bool quiesce)
        {
            var s = new Snap(this, "snapshot-" + ++seq, vm)
            {
                Name = name,
                Description = description,
                Id = vm.AllSnapshots().Select(x => x.Id).DefaultIfEmpty(0).Max() + 1,
                Created = DateTime.UtcNow,
                State = vm.Runtime.powerState,
                Memory = memory && vm.Runtime.powerState == VirtualMachinePowerState.poweredOn,
                Quiesced = quiesce,
                Config = Clone(vm.Config),
                Chains = vm.Disks().ToDictionary(d => d.key, d => vm.Chain(d).ToList()),
                ParentSnap = vm.Current,
                ChangeCount = vm.Changes.Count,
            };
            objects[s.Ref.Value] = s;
            (vm.Current?.Kids ?? vm.Roots).Add(s);
            vm.Current = s;
            AddDeltas(vm);
            return s;
        }

        /// <summary>Puts a delta file on top of each disk; independent disks are left out of snapshots and keep their own file.</summary>
        private void AddDeltas(Vm vm)
        {
            foreach (var d in vm.Disks().Where(d => !IsIndependent(d)))
            {
                var chain = vm.Chain(d);
                var stem = chain[0].Substring(0, chain[0].Length - ".vmdk".Length);
                var delta = Enumerable.Range(1, 999999).Select(n => $"{stem}-{n:000000}.vmdk").First(n => !Files.ContainsKey(n));
                Files[delta] = Files.TryGetValue(chain.Last(), out var uuid) ? uuid : string.Empty;
                chain.Add(delta);
            }

            SyncBackings(vm.Config, vm.Chains);
        }

        private static bool IsIndependent(VirtualDisk d)
        {
            var mode = (d.backing as VirtualDiskFlatVer2BackingInfo)?.diskMode ?? (d.backing as VirtualDiskRawDiskMappingVer1BackingInfo)?.diskMode;
            return mode != null && mode.StartsWith("independent");
        }

        private static void SyncBackings(VirtualMachineConfigInfo config, Dictionary<int, List<string>> chains)
        {
            foreach (var d in config.hardware.device.OfType<VirtualDisk>())
            {
                if (chains.TryGetValue(d.key, out var chain) && chain.Count > 0 && d.backing is VirtualDeviceFileBackingInfo b)
                {
                    b.fileName = chain.Last();
                }
            }
        }

        public ManagedObjectReference RevertToSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool suppressPowerOn)
        {
            var s = Get<Snap>(_this);
            var vm = s.Vm;
            // The host argument is not read, so the machine stays on its current host; the server
            // uses host to choose where to power the machine on when the revert leaves it running.
            return RunTask(vm, "RevertToSnapshot_Task", "vm.Snapshot.revert", _ =>
            {
                var kept = new HashSet<string>(vm.AllSnapshots().SelectMany(x => x.Chains.Values.SelectMany(c => c)));
                foreach (var file in vm.Chains.Values.SelectMany(c => c.Skip(1)).Where(file => !kept.Contains(file)))
                {
                    Files.Remove(file);
                }

                vm.Config = Clone(s.Config);
                vm.Chains = s.Chains.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
                vm.Current = s;
                AddDeltas(vm);
                vm.SetPowerState(s.Memory && s.State == VirtualMachinePowerState.poweredOn && !suppressPowerOn ? VirtualMachinePowerState.poweredOn : VirtualMachinePowerState.poweredOff);
                return null;
            }).Ref;
        }

        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate)
        {
            var s = Get<Snap>(_this);
            return RunTask(s.Vm, "RemoveSnapshot_Task", "vm.Snapshot.remove", _ =>
            {
                foreach (var victim in (removeChildren ? s.SelfAndDescendants() : new[] { s }).Reverse().ToList())
                {
                    RemoveSnapshot(victim, consolidate);
                }

                return null;
            }).Ref;
        }

        /// <summary>Drops a snapshot from the tree; the delta file holding the changes made after it is merged into its disk.</summary>
        private void RemoveSnapshot(Snap s, bool consolidate)
        {
            var vm = s.Vm;
            var chains = vm.Chains.Values.Concat(vm.AllSnapshots().Where(x => x != s).SelectMany(x => x.Chains.Values)).ToList();
            foreach (var own in s.Chains.Values)
            {
                // A disk with one child delta absorbs it; a disk that several branches share stays as it is.
                var next = chains.Where(c => c.Count > own.Count && c.Take(own.Count).SequenceEqual(own)).Select(c => c[own.Count]).Distinct().ToList();
                if (next.Count == 1)
                {
                    Merge(vm, next[0], consolidate);
                }
            }

            var siblings = s.ParentSnap?.Kids ?? vm.Roots;
            siblings.InsertRange(siblings.IndexOf(s), s.Kids);
            siblings.Remove(s);
            s.Kids.ForEach(k => k.ParentSnap = s.ParentSnap);
            if (vm.Current == s)
            {
                vm.Current = s.ParentSnap;
            }

            objects.Remove(s.Ref.Value);
        }

        /// <summary>Folds a delta file into its parent (or, without consolidation, leaves it for ConsolidateVMDisks).</summary>
        private void Merge(Vm vm, string file, bool consolidate)
        {
            if (!consolidate)
            {
                if (!vm.Unconsolidated.Contains(file))
                {
                    vm.Unconsolidated.Add(file);
                }

                return;
            }

            Files.Remove(file);
            foreach (var chains in new[] { vm.Chains }.Concat(vm.AllSnapshots().Select(x => x.Chains)))
            {
                chains.Values.ToList().ForEach(c => c.Remove(file));
            }

            SyncBackings(vm.Config, vm.Chains);
            vm.AllSnapshots().ToList().ForEach(x => SyncBackings(x.Config, x.Chains));
        }

        public ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference _this, bool consolidate)
        {
            var vm = Get<Vm>(_this);
            return RunTask(vm, "RemoveAllSnapshots_Task", "VirtualMachine.removeAllSnapshots", _ =>
            {
                var deltas = vm.Chains.Values.Concat(vm.AllSnapshots().SelectMany(x => x.Chains.Values)).SelectMany(c => c.Skip(1)).Distinct().ToList();
                vm.AllSnapshots().ToList().ForEach(x => objects.Remove(x.Ref.Value));
                vm.Roots.Clear();
                vm.Current = null;
                deltas.ForEach(f => Merge(vm, f, consolidate));
                return null;
            }).Ref;
        }

        public ManagedObjectReference ConsolidateVMDisks_Task(ManagedObjectReference _this)
        {
            var vm = Get<Vm>(_this);
            return RunTask(vm, "ConsolidateVMDisks_Task", "VirtualMachine.consolidateDisks", _ =>
            {
                vm.Unconsolidated.ToList().ForEach(f => Merge(vm, f, true));
                vm.Unconsolidated.Clear();
                return null;
            }).Ref;
        }

        // ------------------------------------------------------------------ inventory changes

        /// <summary>Removes the VM from the inventory; its files stay, and RegisterVM_Task can bring it back from its .vmx path.</summary>
        public void UnregisterVM(ManagedObjectReference _this)
        {
            var vm = Get<Vm>(_this);
            CheckPower(vm, VirtualMachinePowerState.poweredOff);
            vm.AllSnapshots().ToList().ForEach(s => objects.Remove(s.Ref.Value));
            Unlink(vm);
            unregistered[vm.VmFiles.vmPathName] = vm;
        }

        public ManagedObjectReference RegisterVM_Task(ManagedObjectReference _this, string path, string name, bool asTemplate, ManagedObjectReference pool, ManagedObjectReference host)
        {
            var folder = Get(_this);
            var rp = pool == null ? null : Get(pool);
            var h = host == null ? objects.Values.OfType<Host>().FirstOrDefault(x => rp != null && (x.Pool == rp || x.Parent == rp.Owner)) : Get<Host>(host);
            if (h == null)
            {
                throw Fault(new InvalidArgument { invalidProperty = "pool" }, "A resource pool or a host is needed to register a virtual machine.");
            }

            return RunTask(folder, "RegisterVM_Task", "Folder.registerVm", _ =>
            {
                if (objects.Values.OfType<Vm>().Any(v => v.VmFiles.vmPathName == path))
                {
                    throw Fault(new AlreadyExists(), $"The specified key, name, or identifier '{path}' already exists.");
                }

                if (objects.Values.OfType<Datastore>().All(d => d.Dc != h.Dc || d.Name != DatastoreName(path)))
                {
                    throw Fault(new InvalidDatastore(), $"The datastore of '{path}' is not valid here.");
                }

                if (!Files.ContainsKey(path))
                {
                    throw Fault(new FileNotFound { file = path }, $"File {path} was not found");
                }

                var vm = Register(new Vm(this, "vm-" + ++seq, h, rp ?? h.Pool), name ?? path.Substring(path.LastIndexOf('/') + 1).Replace(".vmx", string.Empty), folder);
                if (unregistered.TryGetValue(path, out var old))
                {
                    unregistered.Remove(path);
                    vm.Config = old.Config;
                    vm.VmFiles = old.VmFiles;
                    vm.Chains = old.Chains;
                }
                else
                {
                    vm.Init(NewUuid(), path);
                }

                vm.Config.template = asTemplate;
                return vm.Ref;
            }).Ref;
        }

        /// <summary>Destroys the entity's children (not the entity): their subtrees go, with the files of the VMs among them.</summary>
        public void DestroyChildren(ManagedObjectReference _this)
        {
            var doomed = Get(_this).Descendants().ToList();
            CheckPoweredOff(doomed);
            Destroy(doomed);
        }

        /// <summary>Destroys the entity and its subtree, with the files and snapshots of the VMs among them; a powered-on VM is refused.</summary>
        public ManagedObjectReference Destroy_Task(ManagedObjectReference _this)
        {
            var e = Get(_this);
            var doomed = new[] { e }.Concat(e.Descendants()).ToList();
            CheckPoweredOff(doomed);
            return RunTask(e, "Destroy_Task", e.Ref.type + ".destroy", _ =>
            {
                Destroy(doomed);
                return null;
            }).Ref;
        }

        private static void CheckPoweredOff(IEnumerable<Entity> entities)
        {
            var on = entities.OfType<Vm>().FirstOrDefault(v => v.Runtime.powerState != VirtualMachinePowerState.poweredOff);
            if (on != null)
            {
                CheckPower(on, VirtualMachinePowerState.poweredOff);
            }
        }

        private void Destroy(IEnumerable<Entity> entities)
        {
            foreach (var child in entities)
            {
                if (child is Vm vm)
                {
                    vm.Disks().SelectMany(d => vm.Chain(d)).Concat(vm.AllSnapshots().SelectMany(s => s.Chains.Values.SelectMany(c => c))).Concat(new[] { vm.VmFiles.vmPathName }).ToList().ForEach(f => Files.Remove(f));
                    vm.AllSnapshots().ToList().ForEach(s => objects.Remove(s.Ref.Value));
                }

                Unlink(child);
            }
        }

        /// <summary>
        /// Only checks that the reference exists; the server reloads the entity's state, which this
        /// in-memory inventory never needs.
        /// </summary>
        public void Reload(ManagedObjectReference _this) => Get(_this);
    }

}
