/*
 * Tests VM discovery against an in-memory vCenter built by Lab. Each test adds hosts and VMs
 * through lab.VCenter, lists them with GetVmViewsByProps, takes a host view from one VM with
 * GetHostView, and asks GetVmData for the VMs of that host. GetVmDataHandlingNullValues is checked
 * beside it: the two agree on filtering but differ when a datacenter lookup fails. PortGroups
 * supplies the distributed port groups that NIC backings are resolved against. The cases are one
 * VM's full description, the host, connection, name, template and guest OS filters, a failed
 * lookup, and cluster detection from shared-bus disks.
 */
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using VMware.Interfaces.Contracts;
using VMware.Interfaces.Models;
using Xunit;

namespace VMware.VSphere.Management.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// A NIC backed by the port with portgroupKey dvportgroup-7 and switchUuid "50 2a" is
        /// reported with the NetworkLabel DPortGroup-Prod; nic2 below is wired that way.
        /// </summary>
        private static readonly List<DistributedVirtualPortgroupInfoEx> PortGroups = new List<DistributedVirtualPortgroupInfoEx>
        {
            new DistributedVirtualPortgroupInfoEx { PortgroupKey = "dvportgroup-7", PortgroupName = "DPortGroup-Prod", SwitchUuid = "50 2a" },
        };

        [Fact]
        public void GetVmData_DescribesEachVmOfTheHostFromTheInventory()
        {
            var lab = new Lab();
            // esx2 carries the host details expected back; the VM named elsewhere sits on
            // lab.Host, so Assert.Single on the result shows that VMs of other hosts are left out.
            var host = lab.VCenter.AddHost(lab.Datacenter, "esx2", version: "6.7.0", maintenanceMode: true, cpuModel: "AMD EPYC 7302", cpuPackages: 1, cpuCores: 8);
            var vm = lab.VCenter.AddVm(host, "web01").SetGuestOs("windows9Server64Guest").SetTools(VirtualMachineToolsStatus.toolsOk).SetPowerState(VirtualMachinePowerState.poweredOn);
            int diskKey = vm.AddDisk(16 * 1024 * 1024);
            vm.AddCdrom();
            int nic1 = vm.AddNic("VM Network", "00:50:56:00:00:01", "fe80::1", "10.0.0.5");
            int nic2 = vm.AddNic("unused", "00:50:56:00:00:02", "10.0.1.5");
            vm.SetGuestNicConfig("00:50:56:00:00:01", true, "10.0.0.1", "10.0.0.2");
            ((VirtualEthernetCard)vm.Config.hardware.device.Single(d => d.key == nic2)).backing =
                new VirtualEthernetCardDistributedVirtualPortBackingInfo { port = new DistributedVirtualSwitchPortConnection { portgroupKey = "dvportgroup-7", switchUuid = "50 2a" } };
            vm.TakeSnapshot("s1");
            vm.TakeSnapshot("s2");
            lab.VCenter.AddVm(lab.Host, "elsewhere");

            var views = lab.Vms.GetVmViewsByProps().ToList();
            var hostView = lab.Vms.GetHostView(views.Single(v => v.Name == "web01"));
            var info = Assert.Single(lab.Vms.GetVmData(views, hostView, OsType.none, PortGroups));

            Assert.Equal(("web01", "esx2", "6.7.0", "poweredOn", true), (info.DisplayName, info.VSphereHostName, info.HostVersion, info.HostPowerState, info.HostInMaintenanceMode));
            Assert.Equal(("AMD EPYC 7302", (short)1, (short)8), (info.HostCpuInfo.ModelName, info.HostCpuInfo.NumSockets, info.HostCpuInfo.TotalNumCores));
            Assert.Equal(("DC1", lab.Datacenter.Ref.Value, "datastore1", "web01/"), (info.DataCenterName, info.DataCenterRefId, info.DataStore, info.FolderPath));
            // The two snapshots give SnapshotCount 2; with no raw mapping and no shared-bus disk,
            // Rdm is false and Cluster is "no".
            Assert.Equal((2, 1, 1, false, "no"), (info.SnapshotCount, info.IdeCount, info.FloppyCount, info.Rdm, info.Cluster));
            Assert.Equal(new[] { "fe80::1", "10.0.0.5", "10.0.1.5" }, info.IpAddresses);

            var disk = Assert.Single(info.DiskData);
            var backing = (VirtualDiskFlatVer2BackingInfo)vm.Config.hardware.device.Single(d => d.key == diskKey).backing;
            // The disk UUID is read back from the backing the lab built rather than written out
            // here.
            Assert.Equal(("[datastore1] web01/web01.vmdk", 16L * 1024 * 1024, backing.uuid, "0:0", "VirtualLsiLogicController"), (disk.DiskName, disk.DiskSize, disk.DiskUuid, disk.ScsiVmx, disk.ControllerType));

            var nics = info.NetworkData.Select(n => (n.Key, n.AdapterType, n.AddressType, n.MacAddress, n.MacAssociatedIp, n.IsDhcp, n.DnsIp, n.NetworkLabel));
            Assert.Equal(new[]
            {
                (nic1, "VirtualVmxnet3", "manual", "00:50:56:00:00:01", "10.0.0.5", true, "10.0.0.1,10.0.0.2", "VM Network"),
                (nic2, "VirtualVmxnet3", "manual", "00:50:56:00:00:02", "10.0.1.5", false, (string)null, "DPortGroup-Prod"),
            }, nics);
        }

        /// <summary>
        /// The layout string sets up vm1: "other host" puts it on esx2 while the host view comes
        /// from anchor on lab.Host, "Unknown" names it Unknown, "no guest name" clears its guest
        /// full name, and guest ids set its OS. An empty guest name is dropped only when an OS
        /// filter is set, and otherGuest64 doesn't pass the Linux filter.
        /// </summary>
        [Theory]
        [InlineData("other host", OsType.none, false)]
        [InlineData("disconnected", OsType.none, false)]
        [InlineData("Unknown", OsType.none, false)]
        [InlineData("template", OsType.none, false)]
        [InlineData("no guest name", OsType.Windows, false)]
        [InlineData("no guest name", OsType.none, true)]
        [InlineData("windows9Server64Guest", OsType.Windows, true)]
        [InlineData("windows9Server64Guest", OsType.Linux, false)]
        [InlineData("centos7_64Guest", OsType.Windows, false)]
        [InlineData("centos7_64Guest", OsType.Linux, true)]
        [InlineData("rhel8_64Guest", OsType.Linux, true)]
        [InlineData("otherGuest64", OsType.Linux, false)]
        public void GetVmData_KeepsOnlyTheVmsThatPassTheFilters(string layout, OsType osType, bool kept)
        {
            var lab = new Lab();
            var vm = lab.VCenter.AddVm(layout == "other host" ? lab.VCenter.AddHost(lab.Datacenter, "esx2") : lab.Host, layout == "Unknown" ? layout : "vm1");
            // anchor is a template on lab.Host and only supplies the host view; the "template" row
            // shows templates are never returned.
            lab.VCenter.AddVm(lab.Host, "anchor").SetTemplate();
            switch (layout)
            {
                case "disconnected": vm.SetConnectionState(VirtualMachineConnectionState.disconnected); break;
                case "template": vm.SetTemplate(); break;
                case "no guest name": vm.SetGuestOs("otherGuest64", string.Empty); break;
                // Layouts without "Guest" ("other host", "Unknown") get otherGuest64, so with
                // OsType.none those rows are dropped for the host or the name alone.
                default: vm.SetGuestOs(layout.Contains("Guest") ? layout : "otherGuest64"); break;
            }

            var views = lab.Vms.GetVmViewsByProps().ToList();
            var hostView = lab.Vms.GetHostView(views.Single(v => v.Name == "anchor"));

            Assert.Equal(kept, lab.Vms.GetVmData(views, hostView, osType, PortGroups).Any(info => info.DisplayName == vm.Name));
            // Both forms run on the same views and must give the same answer in every row.
            Assert.Equal(kept, lab.Vms.GetVmDataHandlingNullValues(views, hostView, osType, PortGroups).Any(info => info.DisplayName == vm.Name));
        }

        [Fact]
        public void GetVmData_DropsAVmWhoseLookupFails_AndTheNullHandlingFormKeepsItWithDefaults()
        {
            var lab = new Lab();
            lab.VCenter.AddVm(lab.Host, "vm1").AddDisk(1024);
            var apps = lab.VCenter.AddFolder(lab.Datacenter.VmFolder, "apps");
            // gone sits in folder old inside apps, two levels below the datacenter's VM folder.
            lab.VCenter.AddVm(lab.Host, "gone", folder: lab.VCenter.AddFolder(apps, "old")).AddDisk(1024);
            var views = lab.Vms.GetVmViewsByProps().ToList();
            // Both VMs are on lab.Host, so whichever VM comes first gives the same host view.
            var hostView = lab.Vms.GetHostView(views[0]);

            // The VM's folder is removed after the listing, so its datacenter can't be found.
            lab.VCenter.DestroyChildren(apps);

            Assert.Equal(new[] { "vm1" }, lab.Vms.GetVmData(views, hostView, OsType.none, PortGroups).Select(info => info.DisplayName));
            var kept = lab.Vms.GetVmDataHandlingNullValues(views, hostView, OsType.none, PortGroups).OrderBy(info => info.DisplayName).ToList();
            // The null-handling form keeps gone with a null DataCenterName and still lists its one
            // disk; sorting by name makes the check independent of return order.
            Assert.Equal(new[] { ("gone", (string)null, 1), ("vm1", "DC1", 1) }, kept.Select(info => (info.DisplayName, info.DataCenterName, info.DiskData.Count)));
        }

        [Fact]
        public void GetVmData_MarksAsClusterOnlyAVmWhoseSharedBusDiskAnotherVmOfTheHostAlsoHolds()
        {
            var lab = new Lab();
            var esx2 = lab.VCenter.AddHost(lab.Datacenter, "esx2");
            // nodeA and nodeB on lab.Host share shared/shared.vmdk; lone shares lone/lone.vmdk
            // only with remote on esx2, so lone stays "no" and remote, being off the host, isn't
            // returned.
            var layout = new[] { ("nodeA", lab.Host, "shared"), ("nodeB", lab.Host, "shared"), ("lone", lab.Host, "lone"), ("remote", esx2, "lone") };
            foreach (var (name, host, file) in layout)
            {
                var vm = lab.VCenter.AddVm(host, name);
                // Each VM gets its own bus 1 SCSI controller with physical sharing, so sharing on
                // the bus alone doesn't make a VM a cluster.
                vm.AddDisk(1024, vm.AddScsiController(1, sharing: VirtualSCSISharing.physicalSharing), $"[datastore1] {file}/{file}.vmdk");
            }

            var views = lab.Vms.GetVmViewsByProps().ToList();
            var infos = lab.Vms.GetVmData(views, lab.Vms.GetHostView(views.Single(v => v.Name == "lone")), OsType.none, PortGroups);

            Assert.Equal(new[] { ("lone", "no"), ("nodeA", "yes"), ("nodeB", "yes") }, infos.Select(info => (info.DisplayName, info.Cluster)).OrderBy(x => x.DisplayName));
        }
    }
}
