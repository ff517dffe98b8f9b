/*
 * Links a vehicle manufacturer to an ECU maker and ECU name.
 */
namespace PelsaRix.Client.Models
{
    public class EcuEntry
    {
        public string? Manufacturer { get; set; }

        public string? EcuManufacturer { get; set; }

        public string? Ecu { get; set; }
    }
}
