// The contract mirrors of the Vim25Api types: the guest information and guest operations data objects.

using System;

namespace VMware.Interfaces.Contracts.Generated
{
    public class GuestInfo
    {
        public VirtualMachineToolsStatus ToolsStatus { get; set; }
        public string ToolsRunningStatus { get; set; }
        public string ToolsVersion { get; set; }
        public string GuestFamily { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// One entry per reported adapter; the array is null until set, so check it before looping.
        /// </summary>
        public GuestNicInfo[] Net { get; set; }
    }

    public class GuestNicInfo
    {
        public string Network { get; set; }
        /// <summary>
        /// Unlike GuestInfo.IpAddress, each NIC lists all its addresses as an array.
        /// </summary>
        public string[] IpAddress { get; set; }
        public string MacAddress { get; set; }
        public bool Connected { get; set; }
        /// <summary>
        /// Matches the Key of the VirtualEthernetCard in the hardware list, joining guest addresses
        /// to the virtual adapter.
        /// </summary>
        public int DeviceConfigId { get; set; }
        public NetDnsConfigInfo DnsConfig { get; set; }
        /// <summary>
        /// Whether DHCP is on sits at IpConfig.Dhcp.Ipv4.Enable; each link is a reference that can
        /// be null, so every step needs a check.
        /// </summary>
        public NetIpConfigInfo IpConfig { get; set; }
    }

    public class GuestStackInfo
    {
    }

    public class NetIpRouteConfigInfoGateway
    {
    }

    public class NetIpRouteConfigInfoIpRoute
    {
    }

    public class NetIpRouteConfigInfo
    {
    }

    public class NetDnsConfigInfo
    {
        public string[] IpAddress { get; set; }
    }

    public class KeyValue
    {
    }

    public class NetDhcpConfigInfoDhcpOptions
    {
        public bool Enable { get; set; }
    }

    public class NetIpConfigInfoIpAddress
    {
    }

    public class NetDhcpConfigInfo
    {
        public NetDhcpConfigInfoDhcpOptions Ipv4 { get; set; }
    }

    public class NetIpConfigInfo
    {
        public NetDhcpConfigInfo Dhcp { get; set; }
    }

    public class NetBIOSConfigInfo
    {
    }

    public class GuestAuthentication
    {
        public bool interactiveSession { get; set; }
    }

    public class NamePasswordAuthentication : GuestAuthentication
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class GuestProgramSpec
    {
        public string programPath { get; set; }
        public string arguments { get; set; }
    }

    public class GuestFileAttributes
    {
        public DateTime? ModificationTime { get; set; }
    }

    public class GuestPosixFileAttributes : GuestFileAttributes
    {
    }

    public class GuestFileInfo
    {
        public string Path { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public GuestFileAttributes Attributes { get; set; }
    }

    /// <summary>
    /// Remaining counts entries not in Files: a listing of 250 files returned 100 at a time reports
    /// 150, then 50, then 0, and is complete only at 0.
    /// </summary>
    public class GuestListFileInfo
    {
        public GuestFileInfo[] Files { get; set; }
        public int Remaining { get; set; }
    }

    public class FileTransferInformation
    {
        public GuestFileAttributes Attributes { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }

    public class GuestProcessInfo
    {
        public string Name { get; set; }
        public long Pid { get; set; }
        public string Owner { get; set; }
        public string CmdLine { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// EndTime and ExitCode are nullable, so a process with no end reported differs from one
        /// that exited with code 0.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public int? ExitCode { get; set; }
    }

    /// <summary>
    /// The result array sits in Returnval, as in the response below.
    /// </summary>
    public class ListProcessesInGuestResponse
    {
        public GuestProcessInfo[] Returnval { get; set; }
    }

    public class ReadEnvironmentVariableInGuestResponse
    {
        public string[] Returnval { get; set; }
    }
}
