/*
 * Builds a hardware fingerprint of the current Windows machine. Update replaces
 * HardwareInformation with a fresh object, fills it from separate DeviceId builders and a WMI
 * check for virtual machines, then encrypts selected fields through EncryptionService to form
 * HardwareHash. The parameterless constructor creates its own EncryptionService, while the other
 * uses the one the caller supplies.
 */
using DeviceId;
using DeviceId.Encoders;
using DeviceId.Formatters;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Shared.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Management;
using System.Windows;

namespace PelsaRix.Client.Shared.Helpers
{
    public class IdentityGeneratorInfo
    {
        public HardwareInformation HardwareInformation { get; set; }
        public IEncryptionService EncryptionService { get; }

        public IdentityGeneratorInfo()
        {
            HardwareInformation = new HardwareInformation();
            EncryptionService = new EncryptionService();
        }

        public IdentityGeneratorInfo(IEncryptionService encryptionService)
        {
            HardwareInformation = new HardwareInformation();
            EncryptionService = encryptionService;
        }

        /// <summary>
        /// Each field comes from its own DeviceIdBuilder with a single component, so each string
        /// holds only that value in plain text rather than a combined id.
        /// </summary>
        public HardwareInformation Update()
        {
            HardwareInformation = new HardwareInformation();
            var formatter = new StringDeviceIdFormatter(new PlainTextDeviceIdComponentEncoder());
            HardwareInformation.IsDevice = !IsVirtual();
            HardwareInformation.DeviceId = new DeviceIdBuilder().AddSystemUUID().UseFormatter(formatter).ToString();
            HardwareInformation.Cpu = new DeviceIdBuilder().AddProcessorId().UseFormatter(formatter).ToString();
            HardwareInformation.Hdd = new DeviceIdBuilder().AddSystemDriveSerialNumber().UseFormatter(formatter).ToString();
            HardwareInformation.MotherboardSerialNumber = new DeviceIdBuilder().AddMotherboardSerialNumber().UseFormatter(formatter).ToString();
            HardwareInformation.Platform = "Windows";
            HardwareInformation.Version = new DeviceIdBuilder().AddOSVersion().UseFormatter(formatter).ToString();
            HardwareInformation.Manufacturer = "";
            HardwareInformation.DeviceName = "";
            // Must run after Cpu, Hdd, MotherboardSerialNumber and IsDevice are set, because the
            // hash is built from those four fields of the newly created object.
            HardwareInformation.HardwareHash = GetHardareHash();
            return HardwareInformation;
        }

        private string GetRegistratinInfo()
        {
            var stringToEncrypt = JsonConvert.SerializeObject(HardwareInformation);
            return EncryptionService.Encrypt(stringToEncrypt);
        }

        private string GetHardareHash()
        {
            // The OS version, system UUID and the empty name fields are left out of the serialized
            // input that gets encrypted.
            var stringToEncrypt = JsonConvert.SerializeObject(new { cpu = HardwareInformation.Cpu, hard = HardwareInformation.Hdd, motherboard = HardwareInformation.MotherboardSerialNumber, isDevice = HardwareInformation.IsDevice });
            return EncryptionService.Encrypt(stringToEncrypt);
        }

        /// <summary>
        /// Queries WMI for the computer system and returns true as soon as any entry has a
        /// Microsoft manufacturer with a model containing VIRTUAL, a VMware manufacturer, or the
        /// VirtualBox model.
        /// </summary>
        private static bool IsVirtual()
        {
            using (var searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
            using (var items = searcher.Get())
            {
                foreach (var item in items)
                {
                    string manufacturer = item["Manufacturer"].ToString().ToLower();
                    if ((manufacturer == "microsoft corporation" && item["Model"].ToString().ToUpperInvariant().Contains("VIRTUAL"))
                        || manufacturer.Contains("vmware")
                        || item["Model"].ToString() == "VirtualBox")
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
