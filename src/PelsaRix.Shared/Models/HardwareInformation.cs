namespace PelsaRix.Shared.Models
{
    /// <summary>
    /// Hardware identity of the signing-in machine.
    /// </summary>
    public class HardwareInformation
    {
        public bool IsDevice { get; set; }
        public string DeviceId { get; set; }
        public string Cpu { get; set; }
        public string Hdd { get; set; }
        public string MotherboardSerialNumber { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public string Manufacturer { get; set; }
        public string DeviceName { get; set; }
        public string HardwareHash { get; set; }
    }
}
