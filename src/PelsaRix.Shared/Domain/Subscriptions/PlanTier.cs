namespace PelsaRix.Shared.Domain.Subscriptions
{
    /// <summary>
    /// Plan tiers, ordered: a higher value opens everything a lower one does. The lock rules of the
    /// client name the paid tiers two ways (Pro/Ultimate, or Subscription/Premium after the file
    /// access level they open); the second names are aliases with the same values, and match
    /// AccessLevel's values.
    /// </summary>
    public enum PlanTier
    {
        Free = 0,
        Pro = 1,
        Ultimate = 2,

        Subscription = Pro,
        Premium = Ultimate
    }
}
