/*
 * Tests the guest-operation calls, which cover files, directories, file transfer URLs, listing,
 * processes and environment variables, against one powered-on guest with tools OK. The constructor
 * sets up that guest with a root account, files under /var/log and two environment variables. Each
 * call passes the guest credentials and the VM view. Most server faults, wrong credentials
 * included, reach the caller as a VimException carrying the server's MethodFault.
 * TerminateProcessInGuest is the exception: it reports failures as VMwareClientException.
 */
using System;
using System.Linq;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Common;
using Xunit;

namespace VMware.VSphere.Management.Tests
{
    public class GuestOperationTests
    {
        /// <summary>
        /// Matches the guest account added in the constructor. The wrong-password tests build their
        /// own credentials.
        /// </summary>
        private static readonly NamePasswordAuthentication Auth = new NamePasswordAuthentication { username = "root", password = "pw" };
        private readonly Lab lab = new Lab();
        private readonly Vim25Api.InMemoryVCenter.Vm vm;
        private readonly IVirtualMachine view;

        public GuestOperationTests()
        {
            // /var/log ends up holding four entries, a.log, b.log, c.txt and the directory d,
            // which the listing tests count on. /bin/sleep exists so StartProgramInGuest has a
            // program to run.
            vm = lab.VCenter.AddVm(lab.Host, "vm1")
                .SetGuestOs("centos7_64Guest")
                .SetTools(Vim25Api.VirtualMachineToolsStatus.toolsOk)
                .SetPowerState(Vim25Api.VirtualMachinePowerState.poweredOn)
                .AddGuestAccount("root", "pw")
                .AddGuestFile("/var/log/a.log", 10).AddGuestFile("/var/log/b.log", 20).AddGuestFile("/var/log/c.txt", 30).AddGuestFile("/var/log/d/")
                .AddGuestFile("/bin/sleep")
                .SetGuestEnvironment("HOME", "/root").SetGuestEnvironment("LANG", "C");
            view = lab.View("vm1");
        }

        [Fact]
        public void GuestFiles_UploadListDownloadAndDelete()
        {
            // A fixed UTC time checks that the modification time given at upload comes back
            // unchanged on download.
            var modified = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // With parents set to true, the missing /data is created as well. Without it the call
            // fails, as the next test shows.
            lab.Vms.MakeDirectoryInGuest(view, Auth, "/data/in", true);

            var upload = lab.Vms.InitiateFileTransferToGuest(view, Auth, "/data/in/f.bin", new GuestFileAttributes { ModificationTime = modified }, 42, false);
            var temp = lab.Vms.CreateTemporaryFileInGuest(view, Auth, "tmp", ".txt", "/data/in");
            var download = lab.Vms.InitiateFileTransferFromGuest(view, Auth, "/data/in/f.bin");

            // The transfer URL carries the guest path percent-encoded in its query.
            Assert.Contains("path=%2Fdata%2Fin%2Ff.bin", upload);
            Assert.Matches(@"^/data/in/tmp[^/]*\.txt$", temp);
            Assert.Equal(42, download.Size);
            Assert.Equal(modified, download.Attributes.ModificationTime);
            Assert.Contains("path=%2Fdata%2Fin%2Ff.bin", download.Url);
            // Substring(9) strips the 9-character prefix "/data/in/", leaving the bare name that
            // the listing reports.
            Assert.Equal(new[] { "f.bin", temp.Substring(9) }, Names(lab.Vms.ListFilesInGuest(view, Auth, "/data/in", 0, 0, null)));
            lab.Vms.DeleteFileInGuest(view, Auth, "/data/in/f.bin");
            Assert.Equal(new[] { temp.Substring(9) }, Names(lab.Vms.ListFilesInGuest(view, Auth, "/data/in", 0, 0, null)));
        }

        [Fact]
        public void MakeDirectoryInGuest_WithoutParentsNeedsTheParent()
        {
            var ex = Assert.Throws<VimException>(() => lab.Vms.MakeDirectoryInGuest(view, Auth, "/data/in", false));
            Assert.IsType<Vim25Api.FileNotFound>(ex.MethodFault);

            // /var/log already exists, so creating e without parents succeeds.
            lab.Vms.MakeDirectoryInGuest(view, Auth, "/var/log/e", false);
            Assert.Contains("e", Names(lab.Vms.ListFilesInGuest(view, Auth, "/var/log", 0, 0, "e")));
        }

        [Theory]
        [InlineData(false, 10)]
        [InlineData(true, 99)]
        public void InitiateFileTransferToGuest_ReplacesAnExistingFileOnlyWithOverwrite(bool overwrite, long size)
        {
            // Record.Exception returns null on success, so the null-conditional below yields a
            // null type when overwrite is true.
            var ex = Record.Exception(() => lab.Vms.InitiateFileTransferToGuest(view, Auth, "/var/log/a.log", new GuestFileAttributes(), 99, overwrite));

            // Without overwrite the server rejects the existing file with FileAlreadyExists and
            // the size stays 10. With overwrite the size becomes 99.
            Assert.Equal(overwrite ? null : typeof(Vim25Api.FileAlreadyExists), (ex as VimException)?.MethodFault.GetType());
            Assert.Equal(size, lab.Vms.InitiateFileTransferFromGuest(view, Auth, "/var/log/a.log").Size);
        }

        [Theory]
        [InlineData(0, 0, null, "a.log,b.log,c.txt,d", 0)]
        [InlineData(1, 2, null, "b.log,c.txt", 1)]
        [InlineData(0, 0, @"\.log$", "a.log,b.log", 0)]
        public void ListFilesInGuest_PagesAndFilters(int index, int maxResults, string pattern, string names, int remaining)
        {
            var list = lab.Vms.ListFilesInGuest(view, Auth, "/var/log", index, maxResults, pattern);

            Assert.Equal(names, string.Join(",", Names(list)));
            Assert.Equal(remaining, list.Remaining);
        }

        [Fact]
        public void GuestProcesses_StartListTerminateAndReadEnvironment()
        {
            var pid = lab.Vms.StartProgramInGuest(view, Auth, new GuestProgramSpec { programPath = "/bin/sleep", arguments = "60" });
            // The command line joins the program path and its arguments with a space.
            Assert.Equal("/bin/sleep 60", lab.Vms.ListProcessesInGuest(view, Auth, new[] { pid }).Returnval.Single().CmdLine);

            lab.Vms.TerminateProcessInGuest(view, Auth, pid);

            // A terminated process is still listed, now with an EndTime.
            Assert.NotNull(lab.Vms.ListProcessesInGuest(view, Auth, new[] { pid }).Returnval.Single().EndTime);
            // Only the requested variable comes back, formatted as NAME=value.
            Assert.Equal(new[] { "LANG=C" }, lab.Vms.ReadEnvironmentVariableInGuest(view, Auth, new[] { "LANG" }).Returnval);
        }

        [Fact]
        public void ListProcessesInGuest_ListsAllOrTheIdsAsked()
        {
            var first = vm.AddGuestProcess("init", "/sbin/init");
            var second = vm.AddGuestProcess("sshd", "/usr/sbin/sshd");

            // A null pid list returns every process, here in the order they were added.
            Assert.Equal(new[] { first, second }, lab.Vms.ListProcessesInGuest(view, Auth, null).Returnval.Select(p => p.Pid));
            Assert.Equal("sshd", lab.Vms.ListProcessesInGuest(view, Auth, new[] { second }).Returnval.Single().Name);
        }

        [Fact]
        public void TerminateProcessInGuest_UnknownPidIsProcessNotFound()
        {
            // An unknown pid comes back as a VMwareClientException, not as the server's fault.
            var ex = Assert.Throws<VMwareClientException>(() => lab.Vms.TerminateProcessInGuest(view, Auth, 4242));

            Assert.Equal(VMwareClientException.ProcessNotFoundInGuestVm().Message, ex.Message);
        }

        [Theory]
        [InlineData("mkdir")]
        [InlineData("upload")]
        [InlineData("download")]
        [InlineData("delete")]
        [InlineData("list")]
        [InlineData("temp")]
        [InlineData("start")]
        [InlineData("ps")]
        [InlineData("env")]
        public void WrongGuestCredentialsReachTheCallerAsTheServersFault(string operation)
        {
            var bad = new NamePasswordAuthentication { username = "root", password = "wrong" };
            // Every InlineData value sets call, so Assert.Throws never gets null.
            Action call = null;
            switch (operation)
            {
                case "mkdir": call = () => lab.Vms.MakeDirectoryInGuest(view, bad, "/x", true); break;
                case "upload": call = () => lab.Vms.InitiateFileTransferToGuest(view, bad, "/x", new GuestFileAttributes(), 1, true); break;
                case "download": call = () => lab.Vms.InitiateFileTransferFromGuest(view, bad, "/var/log/a.log"); break;
                case "delete": call = () => lab.Vms.DeleteFileInGuest(view, bad, "/var/log/a.log"); break;
                case "list": call = () => lab.Vms.ListFilesInGuest(view, bad, "/var/log", 0, 0, null); break;
                case "temp": call = () => lab.Vms.CreateTemporaryFileInGuest(view, bad, "t", "", null); break;
                case "start": call = () => lab.Vms.StartProgramInGuest(view, bad, new GuestProgramSpec { programPath = "/bin/sleep" }); break;
                case "ps": call = () => lab.Vms.ListProcessesInGuest(view, bad, null); break;
                case "env": call = () => lab.Vms.ReadEnvironmentVariableInGuest(view, bad, null); break;
            }

            Assert.IsType<Vim25Api.InvalidGuestLogin>(Assert.Throws<VimException>(call).MethodFault);
        }

        [Fact]
        public void TerminateProcessInGuest_WrongCredentialsFailWithTheServersMessage()
        {
            var bad = new NamePasswordAuthentication { username = "root", password = "wrong" };

            // Unlike the other guest calls, terminate wraps the login failure in a
            // VMwareClientException, while its message still carries the server's text.
            var ex = Assert.Throws<VMwareClientException>(() => lab.Vms.TerminateProcessInGuest(view, bad, vm.AddGuestProcess("init", "/sbin/init")));

            Assert.Contains("Failed to authenticate with the guest operating system", ex.Message);
        }

        /// <summary>
        /// The listed paths are names relative to the directory that was listed.
        /// </summary>
        private static string[] Names(GuestListFileInfo list) => list.Files.Select(f => f.Path).ToArray();
    }
}
