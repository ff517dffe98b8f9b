/*
 * Holds per-session values as static properties shared across the client. Four of them (the
 * version gate result, the subscription, the tool list and the balance) raise StateChanged only
 * when the value changes: by reference for the objects and by value for the balance. The other
 * properties are plain auto-properties that notify nothing. Clear resets everything and then
 * raises SessionCleared.
 */
using PelsaRix.Client.Services.Versioning;
using PelsaRix.Shared.Domain.Subscriptions.DTO;
using PelsaRix.Shared.Domain.Tools.DTO;
using PelsaRix.Shared.Models;
using System;
using System.Collections.Generic;

namespace PelsaRix.Client.State
{
    /// <summary>
    /// User session/context state.
    /// </summary>
    public static class SessionState
    {
        /// <summary>
        /// Declared non-nullable, but Clear sets it back to null, so code reading it after a logout
        /// can see null.
        /// </summary>
        public static User CurrentUser { get; set; } = null!;
        public static bool IsActivated { get; set; }
        public static string? EcuListOnline { get; set; }
        public static string SelectedBrand { get; set; } = null!;
        public static string SelectedEcu { get; set; } = null!;

        /// <summary>
        /// Raised when any session state value changes.
        /// </summary>
        public static event Action? StateChanged;

        private static ApiVersionGateResult? _versionGateResult;
        public static ApiVersionGateResult? VersionGateResult
        {
            get => _versionGateResult;
            set
            {
                // This is a reference comparison, so assigning a new but equal object still
                // notifies, while changing the same instance in place does not.
                if (!ReferenceEquals(_versionGateResult, value))
                {
                    _versionGateResult = value;
                    StateChanged?.Invoke();
                }
            }
        }

        private static CurrentSubscriptionDto? _currentSubscription;
        public static CurrentSubscriptionDto? CurrentSubscription
        {
            get => _currentSubscription;
            set
            {
                if (!ReferenceEquals(_currentSubscription, value))
                {
                    _currentSubscription = value;
                    StateChanged?.Invoke();
                }
            }
        }

        private static List<ToolInfoDto>? _toolInfos;
        public static List<ToolInfoDto>? ToolInfos
        {
            get => _toolInfos;
            set
            {
                // Adding or removing items in the current list raises nothing; only assigning a
                // different list instance does.
                if (!ReferenceEquals(_toolInfos, value))
                {
                    _toolInfos = value;
                    StateChanged?.Invoke();
                }
            }
        }

        private static decimal _currentBalance;
        public static decimal CurrentBalance
        {
            get => _currentBalance;
            set
            {
                // Decimal equality ignores scale, so setting 10.0 over a stored 10 does not
                // notify.
                if (_currentBalance != value)
                {
                    _currentBalance = value;
                    StateChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Raised when the session is cleared (e.g. on logout).
        /// </summary>
        public static event Action? SessionCleared;

        public static void Clear()
        {
            CurrentUser = null!;
            IsActivated = false;
            EcuListOnline = null;
            SelectedBrand = null!;
            SelectedEcu = null!;
            // These four assignments go through their setters, so StateChanged may fire up to four
            // times before SessionCleared fires once at the end.
            VersionGateResult = null;
            CurrentSubscription = null;
            ToolInfos = null;
            CurrentBalance = 0;
            SessionCleared?.Invoke();
        }
    }
}
