using System;
using System.Collections.Generic;
using PelsaRix.Client.Helper;

namespace PelsaRix.Client.Infrastructure
{
    /// <summary>
    /// Service Registry (Service Factory Container).
    /// Allow to register and create services instances.
    /// </summary>
    public static class ServiceRegistry
    {
        /// <summary>
        /// Resolve checks instances before factories, so a type registered both ways always returns
        /// the stored instance.
        /// </summary>
        private static readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();
        private static readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();
        private static readonly object _lock = new object();

        /// <summary>
        /// Register a factory for a Type.
        /// The factory will be called each time the service is requested.
        /// </summary>
        public static void Register<TService>(Func<TService> factory) where TService : class
        {
            lock (_lock)
            {
                // Wraps the typed factory as Func<object>. A later registration for the same type
                // replaces the earlier one.
                _factories[typeof(TService)] = () => factory();
            }
        }

        /// <summary>
        /// Register a existing instance (service).
        /// this instance will be returned always for any requests.
        /// </summary>
        public static void RegisterInstance<TService>(TService instance) where TService : class
        {
            lock (_lock)
            {
                // A null instance is stored as is. Resolve then returns null as if unregistered,
                // while IsRegistered reports true.
                _singletons[typeof(TService)] = instance;
            }
        }

        /// <summary>
        /// Register a factory setting up a Singleton for a Type.
        /// If this method is used, server is instantiated only once.
        /// </summary>
        public static void RegisterSingleton<TService>(Func<TService> factory) where TService : class
        {
            lock (_lock)
            {
                _factories[typeof(TService)] = () =>
                {
                    // Taking _lock again here is allowed because Monitor locks are reentrant, and
                    // Resolve already holds it when this runs.
                    lock (_lock)
                    {
                        if (_singletons.ContainsKey(typeof(TService)))
                        {
                            return _singletons[typeof(TService)];
                        }

                        // The factory runs under the lock. It may resolve other services on the
                        // same thread, but it must not wait on another thread that resolves.
                        TService instance = factory();
                        _singletons[typeof(TService)] = instance;

                        // After the first call, lookups hit _singletons directly and this wrapper
                        // is no longer used.
                        _factories.Remove(typeof(TService));

                        return instance;
                    }
                };
            }
        }

        internal static object? Resolve(Type serviceType)
        {
            lock (_lock)
            {
                if (_singletons.TryGetValue(serviceType, out var instance))
                {
                    return instance;
                }

                if (_factories.TryGetValue(serviceType, out var factory))
                {
                    // Factories are invoked inside the lock, so a slow factory delays every other
                    // resolution.
                    return factory();
                }
            }

            return null;
        }

        internal static bool IsRegistered(Type serviceType)
        {
            lock (_lock)
            {
                return _singletons.ContainsKey(serviceType) || _factories.ContainsKey(serviceType);
            }
        }

        /// <summary>
        /// Drops all entries without disposing any stored instances.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _factories.Clear();
                _singletons.Clear();
            }
        }
    }
}
