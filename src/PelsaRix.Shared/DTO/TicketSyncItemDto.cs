using System;
using PelsaRix.Shared.Enums;

namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// A ticket's sync state. LastAdminMessageId grows with each support reply.
    /// </summary>
    public class TicketSyncItemDto
    {
        public int TicketId { get; set; }
        public TicketStatus Status { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int? LastAdminMessageId { get; set; }
        public DateTime? LastAdminReplyAt { get; set; }
    }
}
