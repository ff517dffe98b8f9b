namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// The vehicle and ECU a ticket is about.
    /// </summary>
    public class TicketEcuInfoViewModel
    {
        public string VehicleBrand { get; set; }
    }
}
