/*
 * Defines an InvalidOperationException subtype for navigation failures that records the view key
 * alongside the message, optionally wrapping an inner exception; the key is read-only once
 * constructed.
 */
#nullable enable
using System;

namespace PelsaRix.Client.Services
{
    public class NavigationException : InvalidOperationException
    {
        public string ViewKey { get; }

        public NavigationException(string viewKey, string message) : base(message)
        {
            ViewKey = viewKey;
        }

        public NavigationException(string viewKey, string message, Exception innerException): base(message, innerException)
        {
            ViewKey = viewKey;
        }
    }
}
