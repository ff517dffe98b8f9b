/*
 * Carries the id of a changed ticket and the kind of change as event data, both set once through
 * the constructor and read-only afterwards.
 */
using System;

namespace PelsaRix.Client.Services.Sync
{
    /// <summary>
    /// Event args for ticket change notifications
    /// </summary>
    public class TicketChangedEventArgs : EventArgs
    {
        public int TicketId { get; }
        public TicketChangeType ChangeType { get; }

        public TicketChangedEventArgs(int ticketId, TicketChangeType changeType)
        {
            TicketId = ticketId;
            ChangeType = changeType;
        }
    }
}
