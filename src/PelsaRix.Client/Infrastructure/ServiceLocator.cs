using System;
using PelsaRix.Client.Helper;

namespace PelsaRix.Client.Infrastructure
{
    /// <summary>
    /// Service locator that provides access to services registered in ServiceRegistry.
    /// Centralizes dependency resolution for services, making it easier to manage service instances and their dependencies throughout the application.
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Resolves a service registered in the ServiceRegistry.
        /// Returns null if not registered.
        /// </summary>
        public static T? Get<T>() where T : class
        {
            // The 'as T' cast also gives null when a stored entry is not a T, so a type mismatch
            // looks like a missing registration. Factory registrations run their factory on every
            // call.
            T? service = ServiceRegistry.Resolve(typeof(T)) as T;

            // This only logs a warning. Callers must handle the null result.
            if (service == null)
            {
                string message = $"Service '{typeof(T).Name}' is not registered in ServiceRegistry.";
                AppLogger.Log("ServiceLocator WARNING: " + message);
            }

            return service;
        }

        /// <summary>
        /// Resolves a required service registered in the ServiceRegistry.
        /// Throws if not registered. 
        /// Ideal for DI-based initialization flows.
        /// </summary>
        public static T GetRequired<T>() where T : class
        {
            // Same lookup as Get, but a missing service throws after logging instead of returning
            // null.
            T? service = ServiceRegistry.Resolve(typeof(T)) as T;

            if (service == null)
            {
                string message = $"Required service '{typeof(T).Name}' is not registered in ServiceRegistry.";
                AppLogger.Log("ServiceLocator ERROR: " + message);
                throw new InvalidOperationException(message);
            }

            return service;
        }

        /// <summary>
        /// Checks if a service is registered in the ServiceRegistry.
        /// </summary>
        public static bool IsRegistered<T>() where T : class
        {
            return ServiceRegistry.IsRegistered(typeof(T));
        }
    }
}
