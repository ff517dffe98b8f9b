/*
 * One row of ECU cloning data, as the nullable strings BRAND, ECU_TCU, CLONING_TYPE, WORKING_MODE,
 * IMMO, VIRGIN and UNIT_TYPE.
 */
namespace PelsaRix.Client.Models
{
    public class EcuCloneInfo
    {
        public string? BRAND { get; set; }
        public string? ECU_TCU { get; set; }
        public string? CLONING_TYPE { get; set; }
        public string? WORKING_MODE { get; set; }
        public string? IMMO { get; set; }
        public string? VIRGIN { get; set; }
        public string? UNIT_TYPE { get; set; }
    }
}  
