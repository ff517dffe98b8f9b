namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// One message of a ticket's conversation, with its optional attachment.
    /// </summary>
    public class TicketMessageViewModel
    {
        public int Id { get; set; }
        public bool IsFromAdmin { get; set; }
        public bool IsInternal { get; set; }
        public string SenderName { get; set; }
        public string Content { get; set; }
        public string CreatedAt { get; set; }

        /// <summary>
        /// Absolute URL of the attachment; null when the message has none.
        /// </summary>
        public string AttachmentUrl { get; set; }
        public string AttachmentName { get; set; }
        public long? AttachmentSize { get; set; }

        public bool HasAttachment => !string.IsNullOrWhiteSpace(AttachmentUrl);
    }
}
