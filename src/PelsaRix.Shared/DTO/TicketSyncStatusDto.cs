using System.Collections.Generic;

namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// What the background sync polls: the balance and the state of each of the user's tickets.
    /// </summary>
    public class TicketSyncStatusDto
    {
        public decimal Balance { get; set; }
        public List<TicketSyncItemDto> Tickets { get; set; }
    }
}
