/*
 * Shows standard modal dialogs through CustomMessageBox and keeps session-expiry noise off screen.
 * Every public method except ShowSessionExpired goes through ShowDialog. ShowDialog fills in a
 * default title, then returns OK without showing anything when the message or title looks like
 * session expiry. Once SessionExpiredHandler reports an expired session, it also drops error and
 * warning dialogs. ShowSessionExpired calls ShowDialogCore directly, so within this class it is
 * the one path that can show the expiry notice itself.
 */
using System;
using System.Windows;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Client.Views.Dialogs;

namespace PelsaRix.Client.AppHelper
{
    /// <summary>
    /// A helper class for displaying standardized message boxes.
    /// </summary>
    public static class MessageBoxHelper
    {
        /// <summary>
        /// A suppressed dialog still returns OK, so a caller expecting Yes or No gets OK instead.
        /// </summary>
        public static MessageBoxResult ShowDialog(
            string message,
            string title,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxButton buttons = MessageBoxButton.OK)
        {
            // A null, empty or whitespace-only title falls back to the default message title.
            string resolvedTitle = string.IsNullOrWhiteSpace(title)
                ? Strings.Dialog_Message_Title
                : title;

            // This check does not depend on session state: any message containing "401", such as
            // "Code 401", returns OK unseen.
            if (IsSessionExpiredLikeMessage(message) || IsSessionExpiredTitle(resolvedTitle))
            {
                return MessageBoxResult.OK;
            }

            // This check only applies after expiry, when error and warning dialogs are dropped
            // too.
            if (ShouldSuppressDialogsAfterSessionExpiry(message, resolvedTitle, icon))
            {
                return MessageBoxResult.OK;
            }

            return ShowDialogCore(message, resolvedTitle, icon, buttons);
        }

        private static MessageBoxResult ShowDialogCore(
            string message,
            string resolvedTitle,
            MessageBoxImage icon,
            MessageBoxButton buttons)
        {
            // With no main frame, or no window around it, the dialog opens without an owner.
            Window? owner = App.MainFrame != null ? Window.GetWindow(App.MainFrame) : null;

            // The owner is used only if it is loaded and has a native handle.
            bool canUseOwner = CanUseAsOwner(owner);

            var dialog = new CustomMessageBox(
                resolvedTitle,
                message ?? string.Empty,
                icon,
                buttons)
            {
                WindowStartupLocation = canUseOwner
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen,
            };

            if (canUseOwner)
            {
                dialog.Owner = owner;
            }

            // This blocks until the dialog closes, and only then is Result read.
            dialog.ShowDialog();
            return dialog.Result;
        }

        private static bool CanUseAsOwner(Window? window)
        {
            if (window == null || !window.IsLoaded)
            {
                return false;
            }

            // A loaded window whose native handle is still zero cannot own a dialog, so the dialog
            // centres on the screen instead.
            return new System.Windows.Interop.WindowInteropHelper(window).Handle != System.IntPtr.Zero;
        }

        public static void Show(string message)
        {
            ShowDialog(message, Strings.Dialog_Message_Title, MessageBoxImage.Information, MessageBoxButton.OK);
        }

        public static void ShowInfo(string message, string? title = null)
        {
            ShowDialog(message, title ?? Strings.Dialog_Message_Title, MessageBoxImage.Information, MessageBoxButton.OK);
        }

        public static void ErrorShow(string message)
        {
            // Session-expiry-like text returns here before ShowDialog runs its own filters.
            if (IsSessionExpiredLikeMessage(message))
            {
                return;
            }

            ShowDialog(message, Strings.Error, MessageBoxImage.Error, MessageBoxButton.OK);
        }

        public static void ShowWarning(string message, string? title = null)
        {
            // With no title given, the Validation string is used.
            ShowDialog(message, title ?? Strings.Validation, MessageBoxImage.Warning, MessageBoxButton.OK);
        }

        public static MessageBoxResult Ask(string message, string title)
        {
            return ShowDialog(message, title, MessageBoxImage.Question, MessageBoxButton.YesNo);
        }

        public static void ShowSessionExpired()
        {
            // It carries on when the session is already marked expired, or when ShowIfNeeded
            // returns true.
            if (!SessionExpiredHandler.IsSessionExpired && !SessionExpiredHandler.ShowIfNeeded())
            {
                return;
            }

            AppLogger.Log("MessageBoxHelper: Showing session expired dialog");
            // This skips ShowDialog, whose filters would hide a dialog carrying the
            // session-expired message and title.
            ShowDialogCore(
                Strings.SessionExpiredMessage,
                Strings.SessionExpiredTitle,
                MessageBoxImage.Warning,
                MessageBoxButton.OK);
        }

        public static void ShowNetworkError()
        {
            AppLogger.Log("MessageBoxHelper: Showing network error dialog");
            // It uses the Warning icon, so it is dropped once the session has expired.
            ShowDialog(
                Strings.NetworkErrorMessage,
                Strings.NetworkErrorTitle,
                MessageBoxImage.Warning,
                MessageBoxButton.OK);
        }

        private static bool IsSessionExpiredLikeMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            if (message.IndexOf(Strings.SessionExpiredMessage, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // This is an ordinal substring test, so "401" anywhere in the text matches.
            if (message.IndexOf("401", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        private static bool ShouldSuppressDialogsAfterSessionExpiry(
            string? message,
            string? title,
            MessageBoxImage icon)
        {
            if (!SessionExpiredHandler.IsSessionExpired)
            {
                return false;
            }

            if (IsSessionExpiredLikeMessage(message) || IsSessionExpiredTitle(title))
            {
                return true;
            }

            // Information, question and plain dialogs still show after expiry.
            return icon == MessageBoxImage.Error || icon == MessageBoxImage.Warning;
        }

        private static bool IsSessionExpiredTitle(string? title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            // A case-insensitive substring match, so titles that only contain the session-expired
            // title also count.
            return title.IndexOf(
                Strings.SessionExpiredTitle,
                StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
