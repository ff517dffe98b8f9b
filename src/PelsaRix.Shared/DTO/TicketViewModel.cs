using System;
using PelsaRix.Shared.Enums;

namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// A support ticket as the list and the detail page show it.
    /// </summary>
    public class TicketViewModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ProductName { get; set; }
        public DateTime CreatedAt { get; set; }
        public TicketStatus Status { get; set; }
        public bool? IsInProgress { get; set; }

        /// <summary>
        /// Absolute URL of the file the client sent with the ticket; null when there is none.
        /// </summary>
        public string ClientFileUrl { get; set; }

        /// <summary>
        /// A closed ticket takes no more replies and cannot be closed again.
        /// </summary>
        public bool CanReply => Status != TicketStatus.Closed;
        public bool CanClose => Status != TicketStatus.Closed;
    }
}
