/*
 * Holds a settable copy of one ticket's sync state, taken field by field from a TicketSyncItemDto.
 */
using System;
using PelsaRix.Shared.DTO;
using PelsaRix.Shared.Enums;

namespace PelsaRix.Client.Services.Sync
{
    /// <summary>
    /// محل ذخیره موقت وضعیت‌های دریافت‌شده از API برای یک تیکت.
    /// </summary>
    internal class TicketSyncSnapshotItem
    {
        public int TicketId { get; set; }
        public TicketStatus Status { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int? LastAdminMessageId { get; set; }
        public DateTime? LastAdminReplyAt { get; set; }

        /// <summary>
        /// Values are copied once at construction; a null dto throws NullReferenceException on the
        /// first access.
        /// </summary>
        public TicketSyncSnapshotItem(TicketSyncItemDto dto)
        {
            TicketId = dto.TicketId;
            Status = dto.Status;
            UpdatedAt = dto.UpdatedAt;
            LastAdminMessageId = dto.LastAdminMessageId;
            LastAdminReplyAt = dto.LastAdminReplyAt;
        }
    }
}
