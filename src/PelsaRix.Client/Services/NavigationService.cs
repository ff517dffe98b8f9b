/*
 * Routes the UI to views by string key: callers register a factory per key, and NavigateTo looks
 * the key up, builds the view from the optional parameter and hands it to App.MainFrame. Any
 * failure on that path (unknown key, factory throwing, null view, no frame) is logged through
 * AppLogger and raised as a NavigationException carrying the key. GoBack uses the frame's own
 * history and otherwise falls back to GoHome, which is NavigateTo with ViewKeys.Home, so that key
 * must be registered before either is used.
 */
using PelsaRix.Client.Helper;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace PelsaRix.Client.Services
{
    public class NavigationService : INavigationService
    {
        private readonly Dictionary<string, Func<object, object>> _viewFactories =
            new Dictionary<string, Func<object, object>>();

        private static readonly Lazy<NavigationService> _instance =
          new Lazy<NavigationService>(() => new NavigationService());

        public static NavigationService Instance => _instance.Value;

        public void Register(string viewKey, Func<object, object> factory)
        {
            // Registering a key again replaces its factory, and a null key makes the indexer throw
            // ArgumentNullException.
            _viewFactories[viewKey] = factory;
        }

        public void NavigateTo(string viewKey, object parameter = null)
        {
            if (!_viewFactories.TryGetValue(viewKey, out var factory))
            {
                // The message lists every registered key so a typo in the requested key is easy to
                // spot in the log.
                var msg = $"ViewKey '{viewKey}' is not registered in NavigationService. Registered keys: {string.Join(", ", _viewFactories.Keys)}";
                AppLogger.Log($"NavigationService ERROR: {msg}");
                throw new NavigationException(viewKey, msg);
            }

            object view;
            try
            {
                view = factory(parameter);
            }
            catch (Exception ex)
            {
                var msg = $"View factory for '{viewKey}' threw an exception.";
                AppLogger.LogError("NavigationService.Factory", ex);
                // The factory's exception is passed on as the inner exception, so its stack trace
                // stays reachable.
                throw new NavigationException(viewKey, msg, ex);
            }

            if (view == null)
            {
                var msg = $"View factory for '{viewKey}' returned null.";
                AppLogger.Log($"NavigationService ERROR: {msg}");
                throw new NavigationException(viewKey, msg);
            }

            if (App.MainFrame == null)
            {
                var msg = "App.MainFrame is null. Cannot navigate.";
                AppLogger.Log($"NavigationService ERROR: {msg}");
                throw new NavigationException(viewKey, msg);
            }

            App.MainFrame.Navigate(view);
        }

        public bool CanGoBack => App.MainFrame?.CanGoBack ?? false;

        public void GoBack()
        {
            // With no frame or no history this navigates home, which itself throws
            // NavigationException when MainFrame is null.
            if (App.MainFrame != null && App.MainFrame.CanGoBack)
                App.MainFrame.GoBack();
            else
                GoHome();
        }
        public void GoHome() => NavigateTo(ViewKeys.Home);
    }
}
