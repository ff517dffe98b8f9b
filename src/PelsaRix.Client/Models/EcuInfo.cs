/*
 * Describes an ECU by vehicle manufacturer, model year and engine, with its applicable methods.
 */
namespace PelsaRix.Client.Models
{
    public class EcuInfo
    {
        public string? Manufacturer { get; set; }

        public string? ModelYear { get; set; }

        public string? Engine { get; set; }
        
        public string? ECU { get; set; }
        public string? Methods { get; set; }
    }
}
