namespace PelsaRix.Shared.Domain.Subscriptions.DTO
{
    /// <summary>
    /// The signed-in user's current subscription. A null tier counts as Free.
    /// </summary>
    public class CurrentSubscriptionDto
    {
        public PlanTier? EffectivePlanTier { get; set; }
    }
}
