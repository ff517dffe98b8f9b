namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// One operation requested on a ticket.
    /// </summary>
    public class TicketOperationViewModel
    {
        public string Name { get; set; }
    }
}
