// In-memory stand-in for a vCenter server (a server that commands other machines, not rebuilt),
// for the library's example and tests. This file: the guest operations (files, processes,
// environment) on each VM's in-memory guest, behind the guest account check.
namespace Vim25Api
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    public partial class InMemoryVCenter
    {
        public void MakeDirectoryInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string directoryPath, bool createParentDirectories)
        {
            var v = GuestVm(_this, vm, auth);
            var path = Norm(directoryPath);
            if (IsRoot(path) || v.GuestFiles.ContainsKey(path))
            {
                throw Fault(new FileAlreadyExists { file = directoryPath }, $"Cannot complete the operation because the file or folder {directoryPath} already exists");
            }

            if (!createParentDirectories)
            {
                CheckDirectory(v, ParentDir(path));
            }

            MakeGuestEntry(v, path, false, 0, createParentDirectories);
        }

        /// <summary>Records the file the caller will upload (size and attributes given) and returns the upload URL for it.</summary>
        public string InitiateFileTransferToGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath, GuestFileAttributes fileAttributes, long fileSize, bool overwrite)
        {
            var v = GuestVm(_this, vm, auth);
            var path = Norm(guestFilePath);
            CheckDirectory(v, ParentDir(path));
            if (v.GuestFiles.TryGetValue(path, out var old) && (!overwrite || !old.IsFile))
            {
                throw Fault(new FileAlreadyExists { file = guestFilePath }, $"Cannot complete the operation because the file or folder {guestFilePath} already exists");
            }

            // The entry exists with the given size as soon as the transfer starts, whereas with
            // vSphere the file appears in the guest only once the client uploads its data to the
            // returned URL.
            MakeGuestEntry(v, path, true, fileSize, false);
            if (fileAttributes?.modificationTime != null)
            {
                v.GuestFiles[path].Modified = fileAttributes.modificationTime.Value;
            }

            return TransferUrl(v, path);
        }

        public FileTransferInformation InitiateFileTransferFromGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath)
        {
            var v = GuestVm(_this, vm, auth);
            var file = GuestFile(v, guestFilePath);
            return new FileTransferInformation { attributes = new GuestFileAttributes { modificationTime = file.Modified }, size = file.Size, url = TransferUrl(v, Norm(guestFilePath)) };
        }

        public void DeleteFileInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath)
        {
            var v = GuestVm(_this, vm, auth);
            GuestFile(v, filePath);
            v.GuestFiles.Remove(Norm(filePath));
        }

        /// <summary>Lists a directory's entries (or the file itself) by name, filtered by a regex (or a wildcard such as "*.log"), from index, at most maxResults.</summary>
        public GuestListFileInfo ListFilesInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath, int index, int maxResults, string matchPattern)
        {
            var v = GuestVm(_this, vm, auth);
            var path = Norm(filePath);
            if (!IsRoot(path) && !v.GuestFiles.ContainsKey(path))
            {
                throw Fault(new FileNotFound { file = filePath }, $"File {filePath} was not found");
            }

            Regex pattern;
            try
            {
                pattern = new Regex(string.IsNullOrEmpty(matchPattern) ? ".*" : matchPattern);
            }
            catch (ArgumentException)
            {
                pattern = new Regex("^" + Regex.Escape(matchPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            }

            var entries = (v.GuestFiles.TryGetValue(path, out var self) && self.IsFile ? new[] { path } : v.GuestFiles.Keys.Where(k => ParentDir(k) == path))
                .Select(k => new GuestFileInfo
                {
                    path = k.Substring(k.LastIndexOfAny(new[] { '/', '\\' }) + 1),
                    type = v.GuestFiles[k].IsFile ? "file" : "directory",
                    size = v.GuestFiles[k].Size,
                    attributes = new GuestFileAttributes { modificationTime = v.GuestFiles[k].Modified },
                })
                .Where(f => pattern.IsMatch(f.path)).OrderBy(f => f.path, StringComparer.Ordinal).ToList();
            var page = entries.Skip(Math.Max(index, 0)).Take(maxResults > 0 ? maxResults : int.MaxValue).ToArray();
            return new GuestListFileInfo { files = page, remaining = Math.Max(entries.Count - Math.Max(index, 0) - page.Length, 0) };
        }

        /// <summary>Creates an empty file prefix + number + suffix in the directory (default: the guest's temp directory).</summary>
        public string CreateTemporaryFileInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string prefix, string suffix, string directoryPath)
        {
            var v = GuestVm(_this, vm, auth);
            bool windows = (v.Config.guestId ?? string.Empty).StartsWith("win");
            var dir = Norm(string.IsNullOrEmpty(directoryPath) ? (windows ? "C:\\Windows\\Temp" : "/tmp") : directoryPath);
            if (string.IsNullOrEmpty(directoryPath))
            {
                MakeGuestEntry(v, dir, false, 0, true);
            }

            CheckDirectory(v, dir);
            var sep = dir.Contains("\\") ? "\\" : "/";
            var path = Enumerable.Range(1, int.MaxValue).Select(n => dir.TrimEnd('/', '\\') + sep + prefix + n + suffix).First(p => !v.GuestFiles.ContainsKey(p));
            MakeGuestEntry(v, path, true, 0, false);
            return path;
        }

        /// <summary>Starts the program (a file that must exist in the guest) as a new process owned by the guest user.</summary>
        public long StartProgramInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, GuestProgramSpec spec)
        {
            var v = GuestVm(_this, vm, auth);
            GuestFile(v, spec.programPath);
            var name = spec.programPath.Substring(spec.programPath.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            var pid = v.AddGuestProcess(name, (spec.programPath + " " + spec.arguments).Trim(), ((NamePasswordAuthentication)auth).username);
            return pid;
        }

        public ListProcessesInGuestResponse ListProcessesInGuest(ListProcessesInGuestRequest request)
        {
            var v = GuestVm(request._this, request.vm, request.auth);
            var pids = request.pids ?? new long[0];
            // Only processes in the VM's in-memory list are reported, whereas vSphere lists the
            // processes running in the guest plus recently finished ones that StartProgramInGuest
            // started.
            return new ListProcessesInGuestResponse { returnval = v.Processes.Where(p => pids.Length == 0 || pids.Contains(p.pid)).Select(Clone).ToArray() };
        }

        /// <summary>Ends the process: it stays listed with its end time and exit code, as in a real guest.</summary>
        public void TerminateProcessInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, long pid)
        {
            var v = GuestVm(_this, vm, auth);
            var process = v.Processes.FirstOrDefault(p => p.pid == pid) ?? throw Fault(new GuestProcessNotFound { pid = pid }, $"The guest process {pid} was not found.");
            if (process.endTime == null)
            {
                process.endTime = DateTime.UtcNow;
                process.exitCode = -1;
            }
        }

        /// <summary>Returns "NAME=value" for each asked variable that is set (all of them when none is asked).</summary>
        public ReadEnvironmentVariableInGuestResponse ReadEnvironmentVariableInGuest(ReadEnvironmentVariableInGuestRequest request)
        {
            var v = GuestVm(request._this, request.vm, request.auth);
            var names = request.names ?? new string[0];
            return new ReadEnvironmentVariableInGuestResponse { returnval = v.Environment.Where(kv => names.Length == 0 || names.Contains(kv.Key)).Select(kv => kv.Key + "=" + kv.Value).ToArray() };
        }

        /// <summary>The VM of a guest operation, once its power state, running tools and guest account are checked.</summary>
        private Vm GuestVm(ManagedObjectReference manager, ManagedObjectReference vm, GuestAuthentication auth)
        {
            Get(manager);
            var v = Get<Vm>(vm);
            CheckPower(v, VirtualMachinePowerState.poweredOn);
            if (!v.ToolsRunning)
            {
                throw Fault(new GuestOperationsUnavailable(), "The guest operations agent could not be contacted.");
            }

            // Only NamePasswordAuthentication is accepted; other kinds that vSphere supports, such
            // as SAML token authentication, fail here as InvalidGuestLogin. interactiveSession is
            // never read, so no interactive guest session is required.
            var login = auth as NamePasswordAuthentication;
            if (login?.username == null || !v.Accounts.TryGetValue(login.username, out var password) || password != login.password)
            {
                throw Fault(new InvalidGuestLogin(), "Failed to authenticate with the guest operating system using the supplied credentials.");
            }

            return v;
        }

        internal void MakeGuestEntry(Vm v, string path, bool isFile, long size, bool withParents)
        {
            path = Norm(path);
            var parent = ParentDir(path);
            if (withParents && parent != null && !IsRoot(parent) && !v.GuestFiles.ContainsKey(parent))
            {
                MakeGuestEntry(v, parent, false, 0, true);
            }

            v.GuestFiles[path] = new GuestEntry { IsFile = isFile, Size = size, Modified = DateTime.UtcNow };
        }

        private GuestEntry GuestFile(Vm v, string path)
        {
            if (path == null || !v.GuestFiles.TryGetValue(Norm(path), out var e) || !e.IsFile)
            {
                throw Fault(new FileNotFound { file = path }, $"File {path} was not found");
            }

            return e;
        }

        private void CheckDirectory(Vm v, string dir)
        {
            if (dir == null || (!IsRoot(dir) && (!v.GuestFiles.TryGetValue(dir, out var e) || e.IsFile)))
            {
                throw Fault(new FileNotFound { file = dir }, $"File {dir} was not found");
            }
        }

        private string TransferUrl(Vm v, string path) => $"https://{v.Host.Name}:443/guestFile?id={v.Ref.Value}&token={++seq:x8}&path={Uri.EscapeDataString(path)}";

        private static string Norm(string path)
        {
            var p = (path ?? string.Empty).TrimEnd('/', '\\');
            return p.Length == 0 ? "/" : p.EndsWith(":") ? p + "\\" : p;
        }

        private static string ParentDir(string path)
        {
            var i = path.TrimEnd('/', '\\').LastIndexOfAny(new[] { '/', '\\' });
            return i < 0 ? null : Norm(path.Substring(0, i + 1));
        }

        private static bool IsRoot(string dir) => dir == "/" || Regex.IsMatch(dir, @"^[A-Za-z]:\\$");
    }
}
