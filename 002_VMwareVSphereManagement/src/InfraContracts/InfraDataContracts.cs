/*
 * Plain data holders with settable properties and no behavior, covering host configuration,
 * network adapters, network details and port group lists. NetworkInfo groups distributed port
 * groups, typed from the imported contracts namespace, with standard PortGroupInfo entries; each
 * PortGroupInfo pairs a port group name with a host name.
 */
using System.Collections.Generic;
using VMware.Interfaces.Contracts;

namespace VMware.VSphere.Management.InfraContracts
{
    public class HostConfigInfoEx
    {
        public short Cpu { get; set; }

        public string Memory { get; set; }

        public string VSphereHostName { get; set; }

        public string Uuid { get; set; }

        public string Version { get; set; }
    }

    public class NetworkAdapterInfo
    {
        public string AdapterType { get; set; }

        public string AddressType { get; set; }

        public string BackingType { get; set; }

        public string Label { get; set; }

        public string PortGroupKey { get; set; }
    }

    public class NetworkData
    {
        public string AdapterType { get; set; }

        public string AddressType { get; set; }

        public string DnsIp { get; set; }

        public bool IsDhcp { get; set; }

        public string MacAddress { get; set; }

        public string MacAssociatedIp { get; set; }

        public string Network { get; set; }

        public string NetworkLabel { get; set; }

        public int Key { get; set; }
    }

    public class NetworkInfo
    {
        /// <summary>
        /// The class does not create either list, so both stay null until a caller assigns them.
        /// </summary>
        public List<DistributedVirtualPortgroupInfoEx> DvPortGroupInfo { get; set; }

        public List<PortGroupInfo> PortGroupInfo { get; set; }
    }

    public class PortGroupInfo
    {
        public string PortGroupName { get; set; }

        public string VSphereHostName { get; set; }
    }
}
