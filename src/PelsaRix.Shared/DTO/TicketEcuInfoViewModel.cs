namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// The vehicle and ECU a ticket is about.
    /// </summary>
    public class TicketEcuInfoViewModel
    {
        public string VehicleBrand { get; set; }
        public string VehicleModel { get; set; }
        public string EcuBrand { get; set; }
        public string EcuModel { get; set; }
    }
}
