/*
 * Polls the support sync-status endpoint on a dispatcher timer, on Start and on window activation.
 * It compares each returned ticket with a per-ticket snapshot and turns the differences into
 * TicketChanged events and desktop notifications. The snapshot, first-sync flag and last attempt
 * time are shared by all triggers, and a one-slot semaphore lets only one sync run at a time. The
 * first successful sync after construction or Reset only records a baseline. Start does nothing
 * until the session is activated, and SessionState.SessionCleared calls Reset, which stops polling
 * and drops the baseline.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PelsaRix.Client.Helper;
using PelsaRix.Client.UserServices;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.DTO;
using PelsaRix.Shared.Enums;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Client.State;
using PelsaRix.Client.Services.Notifications;

namespace PelsaRix.Client.Services.Sync
{
    public class TicketSyncCoordinator : IDisposable
    {
        /// <summary>
        /// Lazy's default mode builds the coordinator once, on first access to Instance. The
        /// constructor creates a DispatcherTimer, which binds to the dispatcher of the thread that
        /// first reads Instance.
        /// </summary>
        private static readonly Lazy<TicketSyncCoordinator> _instance = new Lazy<TicketSyncCoordinator>(() => new TicketSyncCoordinator());
        public static TicketSyncCoordinator Instance => _instance.Value;

        public event EventHandler<TicketChangedEventArgs> TicketChanged;
        public event EventHandler<decimal> BalanceChanged;
        public event EventHandler SyncCompleted;

        /// <summary>
        /// One slot: TriggerSyncAsync takes it with a zero timeout, so a trigger that arrives
        /// during a running sync is dropped rather than queued.
        /// </summary>
        private readonly SemaphoreSlim _syncSemaphore = new SemaphoreSlim(1, 1);
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Keyed by TicketId, it holds each ticket's state as of the last successful sync. Tickets
        /// absent from a later response stay here and raise no event.
        /// </summary>
        private readonly Dictionary<int, TicketSyncSnapshotItem> _snapshot = new Dictionary<int, TicketSyncSnapshotItem>();
        private readonly DesktopNotificationService _notificationService;

        private TimeSpan _pollingInterval = TimeSpan.FromSeconds(45);

        public TimeSpan PollingInterval
        {
            get => _pollingInterval;
            set
            {
                // The new interval reaches the timer at once, whether or not it is running.
                _pollingInterval = value;
                if (_timer != null)
                {
                    _timer.Interval = _pollingInterval;
                }
            }
        }

        /// <summary>
        /// An activation within this span of the last attempt is ignored. With an attempt at t=0s,
        /// activating at 10s does nothing, while activating at 20s syncs.
        /// </summary>
        private readonly TimeSpan _activationCooldown = TimeSpan.FromSeconds(15);
        private bool _isFirstSync = true;
        private decimal _lastKnownBalance = 0m;
        /// <summary>
        /// MinValue makes the first activation always pass the cooldown check.
        /// </summary>
        private DateTime _lastSyncAttemptUtc = DateTime.MinValue;
        private bool _isDisposed;

        public TicketSyncCoordinator()
        {
            _notificationService = new DesktopNotificationService();

            _timer = new DispatcherTimer
            {
                Interval = _pollingInterval
            };
            // Ticks that fire while a sync is running return at the semaphore. Exceptions from a
            // sync are caught inside TriggerSyncAsync, so none escape this async handler.
            _timer.Tick += async (s, e) => await TriggerSyncAsync();

            // This subscribes to a static event; Dispose removes the handler again.
            SessionState.SessionCleared += Reset;
        }

        public void Start()
        {
            // Without an activated session, the timer is not started and no sync runs.
            if (!SessionState.IsActivated) return;
            // Start follows every sign-in: a shared ticket list left marked expired by the
            // previous session is dropped, so the next visit builds a fresh one.
            TicketListViewModel.Invalidate();
            if (!_timer.IsEnabled)
            {
                _timer.Start();
                AppLogger.Log("TicketSyncCoordinator: started background polling timer.");
            }
            // Syncs at once instead of waiting a full interval for the first tick; the task is not
            // awaited.
            _ = TriggerSyncAsync();
        }

        public void Stop()
        {
            if (_timer.IsEnabled)
            {
                _timer.Stop();
                AppLogger.Log("TicketSyncCoordinator: stopped background polling timer.");
            }
        }

        /// <summary>
        /// Clearing the snapshot and setting _isFirstSync makes the next sync a silent baseline, so
        /// tickets from a previous session never raise alerts.
        /// </summary>
        public void Reset()
        {
            Stop();
            _snapshot.Clear();
            _isFirstSync = true;
            _lastKnownBalance = 0m;
            _lastSyncAttemptUtc = DateTime.MinValue;
            AppLogger.Log("TicketSyncCoordinator: reset baseline snapshot.");
        }

        public void OnWindowActivated()
        {
            if (!SessionState.IsActivated) return;

            var now = DateTime.UtcNow;
            if (now - _lastSyncAttemptUtc >= _activationCooldown)
            {
                _ = TriggerSyncAsync();
            }
        }

        public async Task TriggerSyncAsync()
        {
            if (!SessionState.IsActivated) return;
            // WaitAsync(0) returns false at once when another sync holds the slot.
            if (!await _syncSemaphore.WaitAsync(0)) return; // Exit if already syncing

            try
            {
                // The time is stamped before the request, so a failed attempt still counts toward
                // the activation cooldown.
                _lastSyncAttemptUtc = DateTime.UtcNow;
                await ExecuteSyncInternalAsync();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TicketSyncCoordinator.TriggerSyncAsync", ex);
            }
            finally
            {
                // Released in finally, so a thrown exception cannot block every later sync.
                _syncSemaphore.Release();
            }
        }

        private async Task ExecuteSyncInternalAsync()
        {
            TicketSyncStatusDto syncData = null;

            try
            {
                // A new ApiService per sync picks up whatever access token TokenStore holds now.
                var api = new ApiService(TokenStore.GetAccessToken());
                var url = $"{ConstantsComon.HomeApiUrl}/api/Support/sync-status";

                // The request is bounded to 20 seconds; expiry surfaces as the
                // OperationCanceledException caught below.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    var json = await api.GetStringOrThrowAsync(url, cts.Token);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        syncData = JsonConvert.DeserializeObject<TicketSyncStatusDto>(json);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                AppLogger.Log("TicketSyncCoordinator: sync request timed out or cancelled.");
                return; // Retain existing snapshot, no changes broadcasted
            }
            catch (System.Net.Http.HttpRequestException ex) when (SupportErrorHelper.IsUnauthorizedError(ex))
            {
                // An unauthorized response ends the sync quietly, leaving the snapshot and balance
                // untouched.
                AppLogger.Log("TicketSyncCoordinator: 401 Unauthorized encountered during sync.");
                return;
            }
            catch (Exception netEx)
            {
                // Any other failure is logged and ends the sync with no events, not even
                // SyncCompleted.
                AppLogger.Log("TicketSyncCoordinator: network/sync error (" + netEx.Message + "). Retaining existing snapshot.");
                return;
            }

            // An empty or whitespace response also leaves syncData null, so nothing is raised.
            if (syncData == null) return;

            // Balance updates and balance-changed callbacks
            if (SessionState.CurrentBalance != syncData.Balance)
            {
                // The balance is applied before the baseline check, so it also updates and raises
                // BalanceChanged on the first sync.
                SessionState.CurrentBalance = syncData.Balance;
                _lastKnownBalance = syncData.Balance;
                BalanceChanged?.Invoke(this, syncData.Balance);
            }

            // A null ticket list is treated as empty rather than as a failure.
            var currentTickets = syncData.Tickets ?? new List<TicketSyncItemDto>();

            // If this is the first sync, establish the baseline without triggering any notifications or updates
            if (_isFirstSync)
            {
                // The baseline replaces the whole snapshot and raises no TicketChanged.
                // SyncCompleted still fires so listeners can load the initial list.
                _snapshot.Clear();
                foreach (var item in currentTickets)
                {
                    _snapshot[item.TicketId] = new TicketSyncSnapshotItem(item);
                }
                _isFirstSync = false;
                AppLogger.Log($"TicketSyncCoordinator: baseline established with {_snapshot.Count} tickets. Suppressing notifications.");
                SyncCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            var newAdminRepliesFound = new List<int>();
            var statusChangesFound = new List<int>();

            foreach (var item in currentTickets)
            {
                // A reply counts as new when the latest admin message id appears or grows. Old 40
                // and new 42 count, as do old null and new 5. A null new id never counts.
                if (_snapshot.TryGetValue(item.TicketId, out var old))
                {
                    // Check for new admin reply
                    bool isNewReply = item.LastAdminMessageId.HasValue &&
                                      (!old.LastAdminMessageId.HasValue || item.LastAdminMessageId.Value > old.LastAdminMessageId.Value);

                    bool isStatusChanged = item.Status != old.Status;
                    // The checks are ranked: a new reply hides a status change in the same sync,
                    // and a silent update needs neither plus a later UpdatedAt.
                    bool isSilentUpdated = !isNewReply && !isStatusChanged && item.UpdatedAt > old.UpdatedAt;

                    if (isNewReply)
                    {
                        newAdminRepliesFound.Add(item.TicketId);
                        TicketChanged?.Invoke(this, new TicketChangedEventArgs(item.TicketId, TicketChangeType.NewAdminReply));
                    }
                    else if (isStatusChanged)
                    {
                        // Every status change raises an event, but only a meaningful target status
                        // adds the ticket to the notification list.
                        if (IsMeaningfulStatusTransition(old.Status, item.Status))
                        {
                            statusChangesFound.Add(item.TicketId);
                        }
                        TicketChanged?.Invoke(this, new TicketChangedEventArgs(item.TicketId, TicketChangeType.StatusChanged));
                    }
                    else if (isSilentUpdated)
                    {
                        TicketChanged?.Invoke(this, new TicketChangedEventArgs(item.TicketId, TicketChangeType.SilentUpdate));
                    }

                    // The entry is replaced after every comparison, so the next sync compares
                    // against this response.
                    _snapshot[item.TicketId] = new TicketSyncSnapshotItem(item);
                }
                else
                {
                    // New ticket discovered
                    _snapshot[item.TicketId] = new TicketSyncSnapshotItem(item);
                    // A ticket first seen after the baseline raises an event but no desktop
                    // notification.
                    TicketChanged?.Invoke(this, new TicketChangedEventArgs(item.TicketId, TicketChangeType.NewTicket));
                }
            }

            // Fire desktop notifications
            if (newAdminRepliesFound.Count > 0)
            {
                // Replies take precedence: when any exist, status changes from this sync get no
                // notification. One reply passes its id to the notification, while several produce
                // a summary without an id.
                if (newAdminRepliesFound.Count == 1)
                {
                    var id = newAdminRepliesFound[0];
                    _notificationService.ShowNotification("PelsaRix Support", $"New reply from Support on Ticket ID: {id}", id);
                }
                else
                {
                    _notificationService.ShowNotification("PelsaRix Support", $"{newAdminRepliesFound.Count} tickets have new replies from Support.");
                }
            }
            else if (statusChangesFound.Count > 0)
            {
                if (statusChangesFound.Count == 1)
                {
                    var id = statusChangesFound[0];
                    _notificationService.ShowNotification("PelsaRix Support", $"Ticket ID: {id} status has been updated.", id);
                }
                else
                {
                    _notificationService.ShowNotification("PelsaRix Support", $"{statusChangesFound.Count} tickets had status updates.");
                }
            }

            SyncCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The client closed a ticket itself: the snapshot takes the new status, so the next sync
        /// raises no alert for it, and listeners reload so no cached list still shows it open.
        /// </summary>
        public void PostTicketClosed(int ticketId, string productName)
        {
            // A ticket not in the snapshot only raises the event; if a later sync brings it in, it
            // is treated as a new ticket.
            if (_snapshot.TryGetValue(ticketId, out var item))
            {
                item.Status = TicketStatus.Closed;
            }
            AppLogger.Log($"TicketSyncCoordinator: ticket {ticketId} ({productName}) closed by the client.");
            TicketChanged?.Invoke(this, new TicketChangedEventArgs(ticketId, TicketChangeType.StatusChanged));
        }

        private static bool IsMeaningfulStatusTransition(TicketStatus oldStatus, TicketStatus newStatus)
        {
            // Any status outside the four listed below still raises StatusChanged in the sync
            // loop, but it adds the ticket to no notification list.
            if (oldStatus == newStatus) return false;

            // Notify only for meaningful shifts
            return newStatus == TicketStatus.Replied ||
                   newStatus == TicketStatus.Closed ||
                   newStatus == TicketStatus.InProgress ||
                   newStatus == TicketStatus.PendingClient;
        }

        public void Dispose()
        {
            // The flag makes a repeated Dispose a no-op.
            if (_isDisposed) return;
            _isDisposed = true;

            // Unhooking the static event stops session clearing from calling Reset on a disposed
            // coordinator.
            SessionState.SessionCleared -= Reset;
            Stop();
            _notificationService?.Dispose();
            _syncSemaphore?.Dispose();
        }
    }
}
