namespace PelsaRix.Shared.Enums
{
    /// <summary>
    /// Support ticket status. Open is the status of a new ticket.
    /// </summary>
    public enum TicketStatus
    {
        Open = 0,
        InProgress = 1,
        PendingClient = 2,
        Replied = 3,
        Closed = 4
    }
}
