using System;

namespace PelsaRix.Client.ViewModels.Base
{
    /// <summary>
    /// Base class for all ViewModels that need deterministic cleanup.
    /// Call <see cref="Dispose()"/> when the view is removed.
    /// </summary>
    public class ViewModelBase : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is skipped, so Dispose(false) only runs for
            // instances that were never disposed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            // The flag is set once. Later calls from Dispose or the finalizer return early, so
            // cleanup runs at most once.
            _disposed = true;
        }

        ~ViewModelBase()
        {
            Dispose(false);
        }
    }
}
