/*
 * Signals that an action needs a particular access level, keeping that required level alongside
 * the message; the second constructor also keeps the underlying cause.
 */
using System;

namespace PelsaRix.Client.Shared.Exceptions
{
    public class SubscriptionRequiredException : Exception
    {
        public string RequiredAccessLevel { get; }

        public SubscriptionRequiredException(string message, string requiredAccessLevel)
            : base(message)
        {
            RequiredAccessLevel = requiredAccessLevel;
        }

        public SubscriptionRequiredException(string message, string requiredAccessLevel, Exception innerException)
            : base(message, innerException)
        {
            RequiredAccessLevel = requiredAccessLevel;
        }
    }
}
