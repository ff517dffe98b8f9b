// This file stands in for the Windows hardware components of the older DeviceId API
// (AddSystemUUID, AddProcessorId, AddSystemDriveSerialNumber, AddMotherboardSerialNumber,
// AddOSVersion), which DeviceId 6.11, the only version served, no longer ships in its main
// package. They are written here as extension methods over DeviceId 6.11's
// DeviceIdBuilder.AddComponent and read WMI through System.Management. The client compiles this
// file in (see PelsaRix.Client.csproj); IdentityGeneratorInfo calls them.

using System;
using System.IO;
using System.Management;
using DeviceId.Components;

namespace DeviceId
{
    public static class DeviceIdWindowsComponents
    {
        /// <summary>Win32_ComputerSystemProduct.UUID, the SMBIOS system UUID.</summary>
        public static DeviceIdBuilder AddSystemUUID(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("SystemUUID", new DeviceIdComponent(() => ReadWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")));
        }

        /// <summary>Win32_Processor.ProcessorId.</summary>
        public static DeviceIdBuilder AddProcessorId(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("ProcessorId", new DeviceIdComponent(() => ReadWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId")));
        }

        /// <summary>
        /// The serial number of the physical disk that holds the system drive: system logical
        /// disk, then its partition, then its Win32_DiskDrive.
        /// </summary>
        public static DeviceIdBuilder AddSystemDriveSerialNumber(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(() =>
            {
                var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
                if (string.IsNullOrEmpty(systemDrive))
                    return null;

                try
                {
                    using (var partitions = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                    {
                        foreach (ManagementObject partition in partitions.Get())
                        {
                            using (var drives = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                            {
                                foreach (ManagementObject drive in drives.Get())
                                {
                                    var serial = drive["SerialNumber"]?.ToString()?.Trim();
                                    if (!string.IsNullOrEmpty(serial))
                                        return serial;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // No WMI, or no access to it: the component is left empty.
                }
                return null;
            }));
        }

        /// <summary>Win32_BaseBoard.SerialNumber.</summary>
        public static DeviceIdBuilder AddMotherboardSerialNumber(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() => ReadWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")));
        }

        /// <summary>Win32_OperatingSystem.Version, for example "10.0.22631".</summary>
        public static DeviceIdBuilder AddOSVersion(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("OSVersion", new DeviceIdComponent(() => ReadWmi("SELECT Version FROM Win32_OperatingSystem", "Version")));
        }

        /// <summary>
        /// The first non-empty value of the property in the query's rows, else null.
        /// </summary>
        private static string ReadWmi(string query, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject row in results)
                    {
                        var value = row[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch (Exception)
            {
                // No WMI, or no access to it: the component is left empty.
            }
            return null;
        }
    }
}
