namespace VMware.VSphere.Management.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using VMware.Interfaces.Contracts.Generated;
    using VMware.Interfaces.Models;

    /// <summary>
    /// Helpers for the disk UUID maps that UpdateDiskUuids takes.
    /// </summary>
    internal static class VSphereDictionaryHelper
    {
        /// <summary>
        /// Finds the VM's disk whose backing UUID is the given one. Dashes, spaces and case are
        /// ignored, so the server form and the usual form both match.
        /// </summary>
        public static VirtualDisk FindDiskUsingUuid(IVirtualMachine vmView, string diskUuid)
        {
            var disk = vmView.Config.Hardware.Device.OfType<VirtualDisk>()
                .FirstOrDefault(d => NormalizeUuid((d.Backing as VirtualDiskFlatVer2BackingInfo)?.Uuid ?? (d.Backing as VirtualDiskRawDiskMappingVer1BackingInfo)?.Uuid) == NormalizeUuid(diskUuid));
            if (disk == null)
            {
                throw new KeyNotFoundException($"Virtual machine '{vmView.Name}' has no disk with UUID '{diskUuid}'.");
            }

            return disk;
        }

        /// <summary>
        /// Turns a UUID such as "6000c29a-1234-5678-9abc-def012345678" into the form the server
        /// takes for a virtual disk: "60 00 c2 9a 12 34 56 78-9a bc de f0 12 34 56 78".
        /// </summary>
        public static string FormatDiskUuid(string diskUuid)
        {
            var hex = NormalizeUuid(diskUuid);
            if (hex.Length != 32 || !hex.All(Uri.IsHexDigit))
            {
                throw new FormatException($"'{diskUuid}' is not a disk UUID.");
            }

            var bytes = Enumerable.Range(0, 16).Select(i => hex.Substring(i * 2, 2)).ToArray();
            return string.Join(" ", bytes.Take(8)) + "-" + string.Join(" ", bytes.Skip(8));
        }

        private static string NormalizeUuid(string uuid)
        {
            return (uuid ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
        }
    }
}
