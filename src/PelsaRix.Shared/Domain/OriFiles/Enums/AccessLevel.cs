namespace PelsaRix.Shared.Domain.OriFiles.Enums
{
    /// <summary>
    /// The plan a file needs. The values match PlanTier's: a file opens for a plan whose value is
    /// at least the file's. Public is another name for Free (both lock rules of the client open
    /// it for everyone).
    /// </summary>
    public enum AccessLevel
    {
        Free = 0,
        Subscription = 1,
        Premium = 2,

        Public = Free
    }
}
