/*
 * Names four kinds of ticket change for the sync code to distinguish.
 */
namespace PelsaRix.Client.Services.Sync
{
    public enum TicketChangeType
    {
        NewAdminReply,
        StatusChanged,
        SilentUpdate,
        NewTicket
    }
}
