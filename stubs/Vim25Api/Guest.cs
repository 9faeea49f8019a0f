// Stands in for the vSphere web-service proxy (Vim25Api): the guest information and guest operations data objects.

using System;

namespace Vim25Api
{
    public partial class GuestInfo
    {
        public VirtualMachineToolsStatus toolsStatus;
        public string toolsRunningStatus;
        public string toolsVersion;
        public string guestFamily;
        public string hostName;
        public string ipAddress;
        /// <summary>
        /// GuestInfo here holds only tools and network fields; the vSphere object also reports
        /// guestId, guestFullName, guestState, disk and screen details, among others.
        /// </summary>
        public GuestNicInfo[] net;
    }

    public partial class GuestNicInfo
    {
        public string network;
        public string[] ipAddress;
        public string macAddress;
        public bool connected;
        public int deviceConfigId;
        public NetDnsConfigInfo dnsConfig;
        public NetIpConfigInfo ipConfig;
    }

    public partial class GuestStackInfo
    {
    }

    public partial class NetIpRouteConfigInfoGateway
    {
    }

    public partial class NetIpRouteConfigInfoIpRoute
    {
    }

    public partial class NetIpRouteConfigInfo
    {
    }

    public partial class NetDnsConfigInfo
    {
        public string[] ipAddress;
    }

    public partial class KeyValue
    {
    }

    public partial class NetDhcpConfigInfoDhcpOptions
    {
        public bool enable;
    }

    public partial class NetIpConfigInfoIpAddress
    {
    }

    public partial class NetDhcpConfigInfo
    {
        public NetDhcpConfigInfoDhcpOptions ipv4;
    }

    public partial class NetIpConfigInfo
    {
        public NetDhcpConfigInfo dhcp;
    }

    public partial class NetBIOSConfigInfo
    {
    }

    public partial class GuestAuthentication
    {
        public bool interactiveSession;
    }

    public partial class NamePasswordAuthentication : GuestAuthentication
    {
        public string username;
        public string password;
    }

    public partial class GuestProgramSpec
    {
        public string programPath;
        /// <summary>
        /// The vSphere spec also has workingDirectory and envVariables, which are not declared
        /// here.
        /// </summary>
        public string arguments;
    }

    public partial class GuestFileAttributes
    {
        public DateTime? modificationTime;
    }

    public partial class GuestPosixFileAttributes : GuestFileAttributes
    {
    }

    public partial class GuestFileInfo
    {
        public string path;
        public string type;
        public long size;
        public GuestFileAttributes attributes;
    }

    public partial class GuestListFileInfo
    {
        public GuestFileInfo[] files;
        public int remaining;
    }

    public partial class FileTransferInformation
    {
        public GuestFileAttributes attributes;
        public long size;
        public string url;
    }

    public partial class GuestProcessInfo
    {
        public string name;
        public long pid;
        public string owner;
        public string cmdLine;
        public DateTime startTime;
        public DateTime? endTime;
        public int? exitCode;
    }

    public partial class ListProcessesInGuestResponse
    {
        public GuestProcessInfo[] returnval;
    }

    public partial class ReadEnvironmentVariableInGuestResponse
    {
        public string[] returnval;
    }
}
