/*
 * Sorts failures from HTTP calls into categories and turns them into localized messages for the
 * user, and keeps a process-wide one-shot guard for session expiry. SupportErrorHelper checks
 * exception chains in three steps: a status code on an ApiException, then status numbers or names
 * in the message text, then the inner exceptions. GetUserFriendlyMessage tests the categories in a
 * fixed priority order, so an exception that fits several gets the first match's message.
 * GetResponseMessage does the same for a response that has already arrived. SessionExpiredHandler
 * holds one lock-protected flag shared by every caller: ShowIfNeeded and
 * MarkHandledForCurrentCycle set it, and Reset clears it.
 */
using PelsaRix.Client.Shared.Exceptions;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelsaRix.Client.Resources.Strings;

namespace PelsaRix.Client.ViewModels.Support
{
    internal static class SessionExpiredHandler
    {
        /// <summary>
        /// Static, so one flag covers the whole process. It stays true from the first ShowIfNeeded
        /// or MarkHandledForCurrentCycle until Reset, and both properties below read this same
        /// flag.
        /// </summary>
        private static bool _sessionExpiredShown = false;
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Attempts to trigger the session-expired flow. Returns true if the
        /// caller should show a dialog and the flow was not already in progress.
        /// Subsequent calls return false until <see cref="Reset"/> is called.
        /// </summary>
        public static bool ShowIfNeeded()
        {
            // The test and the set happen under one lock, so when several 401 callbacks race,
            // exactly one of them gets true and the rest get false.
            lock (_syncLock)
            {
                if (_sessionExpiredShown)
                    return false;

                _sessionExpiredShown = true;
                return true;
            }
        }

        /// <summary>
        /// Marks the session-expired flow as already handled for the current
        /// refresh cycle, preventing stale in-flight callbacks from triggering
        /// dialogs. Use when the VM explicitly calls Reset + sign-out without
        /// going through the 401 error path.
        /// </summary>
        public static void MarkHandledForCurrentCycle()
        {
            lock (_syncLock)
            {
                // Calling this more than once has the same effect as calling it once; afterwards
                // ShowIfNeeded returns false until Reset.
                _sessionExpiredShown = true;
            }
        }

        /// <summary>
        /// Resets the guard after successful re-authentication so future
        /// 401 events can trigger the flow again.
        /// </summary>
        public static void Reset()
        {
            lock (_syncLock)
            {
                _sessionExpiredShown = false;
            }
        }

        /// <summary>
        /// Returns whether the session-expired flow has already been triggered.
        /// Use this to suppress redundant authorization-denied dialogs that
        /// commonly follow a 401 in multi-request refresh cycles.
        /// </summary>
        public static bool ShouldSuppressDuplicateDialogs
        {
            get
            {
                lock (_syncLock)
                    return _sessionExpiredShown;
            }
        }

        /// <summary>
        /// Returns true if the session has been marked as expired (one-way until Reset).
        /// </summary>
        public static bool IsSessionExpired
        {
            get
            {
                // Reads the same flag as ShouldSuppressDuplicateDialogs, so the two properties
                // always agree.
                lock (_syncLock)
                    return _sessionExpiredShown;
            }
        }
    }

    internal static class SupportErrorHelper
    {
        /// <summary>
        /// These values are read once, when the class is first initialized. A later change to what
        /// Strings returns, such as a culture switch, does not reach these fields.
        /// </summary>
        private static readonly string NetworkMessage = Strings.NetworkErrorMessage;
        private static readonly string SessionExpiredMessage = Strings.SessionExpiredMessage;
        private static readonly string AttachmentNoLongerAvailableMessage = Strings.Message_AttachmentNoLongerAvailable;
        private static readonly string ServerGenericMessage = Strings.Error_ServerGeneric;
        private static readonly string ServerUnavailableMessage = Strings.Error_ServerUnavailable;
        private static readonly string RequestTimedOutMessage = Strings.Error_RequestTimedOut;
        private static readonly string GenericMessage = Strings.GenericErrorMessage;

        /// <summary>
        /// Walks from the outer exception inward and returns the outermost ApiException. It
        /// examines at most 10 exceptions (depth 0 to 9), so an ApiException nested deeper is not
        /// found. A null ex gives null.
        /// </summary>
        public static ApiException FindApiException(Exception ex)
        {
            var current = ex;
            for (var depth = 0; current != null && depth < 10; current = current.InnerException, depth++)
            {
                if (current is ApiException apiException)
                    return apiException;
            }
            return null;
        }

        /// <summary>
        /// Null when there is no ApiException or when it carries no status, and callers then fall
        /// back to matching message text.
        /// </summary>
        public static HttpStatusCode? FindStatusCode(Exception ex)
        {
            var apiException = FindApiException(ex);
            if (apiException?.StatusCode != null)
                return apiException.StatusCode.Value;
            return null;
        }

        /// <summary>
        /// A plain substring test: "401" counts anywhere in the text, and "Unauthorized" matches in
        /// any letter case.
        /// </summary>
        private static bool ContainsUnauthorizedMarker(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            if (message.IndexOf("401", StringComparison.Ordinal) >= 0)
                return true;

            if (message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        /// <summary>
        /// The structured status comes first and message text second. After that, recursion covers
        /// the whole InnerException chain with no depth cap, unlike FindApiException.
        /// </summary>
        public static bool IsUnauthorizedError(Exception ex)
        {
            if (ex == null)
                return false;

            if (FindStatusCode(ex) == HttpStatusCode.Unauthorized)
                return true;

            if (ContainsUnauthorizedMarker(ex.Message))
                return true;

            if (ex is HttpRequestException httpEx && ContainsUnauthorizedMarker(httpEx.Message))
                return true;

            if (ex is InvalidOperationException && ex.InnerException != null && IsUnauthorizedError(ex.InnerException))
                return true;

            if (ex.InnerException != null && IsUnauthorizedError(ex.InnerException))
                return true;

            return false;
        }

        public static bool IsUnauthorizedResponse(HttpResponseMessage response)
        {
            // Only an exact 401 counts; a null response gives false.
            return response != null && response.StatusCode == HttpStatusCode.Unauthorized;
        }

        public static bool IsNotFoundError(Exception ex)
        {
            if (ex == null)
                return false;

            // Same layering as IsUnauthorizedError: the ApiException status first, then "404",
            // "NotFound" or "Not Found" in the text, then the inner exceptions.
            if (FindStatusCode(ex) == HttpStatusCode.NotFound)
                return true;

            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                if (ex.Message.IndexOf("404", StringComparison.Ordinal) >= 0 ||
                    ex.Message.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (ex.InnerException != null && IsNotFoundError(ex.InnerException))
                return true;

            return false;
        }

        /// <summary>
        /// Covers only 502, 503 and 504. GetUserFriendlyMessage checks this before IsServerError,
        /// so a 503 gets the unavailable message rather than the generic server one.
        /// </summary>
        public static bool IsServerUnavailable(Exception ex)
        {
            if (ex == null)
                return false;

            var status = FindStatusCode(ex);
            if (status == HttpStatusCode.BadGateway ||
                status == HttpStatusCode.ServiceUnavailable ||
                status == HttpStatusCode.GatewayTimeout)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                if (ex.Message.IndexOf("502", StringComparison.Ordinal) >= 0 ||
                    ex.Message.IndexOf("503", StringComparison.Ordinal) >= 0 ||
                    ex.Message.IndexOf("504", StringComparison.Ordinal) >= 0 ||
                    ex.Message.IndexOf("ServiceUnavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("BadGateway", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("GatewayTimeout", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (ex.InnerException != null && IsServerUnavailable(ex.InnerException))
                return true;

            return false;
        }

        public static bool IsServerError(Exception ex)
        {
            if (ex == null)
                return false;

            var status = FindStatusCode(ex);
            // Any status of 500 or more counts, 502 to 504 included; for example 503 gives
            // (int)503 >= 500, which is true.
            if (status.HasValue && (int)status.Value >= 500)
                return true;

            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                if (ex.Message.IndexOf("500", StringComparison.Ordinal) >= 0 ||
                    ex.Message.IndexOf("InternalServerError", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("Internal Server Error", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (ex.InnerException != null && IsServerError(ex.InnerException))
                return true;

            return false;
        }

        /// <summary>
        /// True only when a real token was passed, that token has been cancelled, and ex itself is
        /// an OperationCanceledException (TaskCanceledException derives from it). Inner exceptions
        /// are not examined, and the default token never yields true.
        /// </summary>
        public static bool IsUserCancellation(Exception ex, System.Threading.CancellationToken cancellationToken = default)
        {
            if (ex == null)
                return false;

            return cancellationToken != default
                && cancellationToken.IsCancellationRequested
                && ex is OperationCanceledException;
        }

        public static bool IsTimeoutError(Exception ex, System.Threading.CancellationToken cancellationToken = default)
        {
            if (ex == null)
                return false;

            // A cancellation the user requested must not be shown as a timeout, so it is ruled out
            // before the type checks.
            if (IsUserCancellation(ex, cancellationToken))
                return false;

            if (ex is TimeoutException)
                return true;

            // With HttpClient, a timeout usually surfaces as a TaskCanceledException, so a
            // cancellation that did not come through the caller's token is treated as a timeout.
            if (ex is TaskCanceledException)
                return true;

            if (ex is OperationCanceledException)
            {
                if (cancellationToken == default || !cancellationToken.IsCancellationRequested)
                    return true;
            }

            // The same token is passed down, so an inner OperationCanceledException caused by the
            // user's cancellation still does not count.
            if (ex.InnerException != null && IsTimeoutError(ex.InnerException, cancellationToken))
                return true;

            return false;
        }

        /// <summary>
        /// The other categories are excluded first, so an exception already counted as
        /// unauthorized, not found, server or timeout is never also a network error. IsTimeoutError
        /// is called without a token here, so any OperationCanceledException makes this return
        /// false.
        /// </summary>
        public static bool IsNetworkError(Exception ex)
        {
            if (ex == null)
                return false;

            if (IsUnauthorizedError(ex))
                return false;

            if (IsNotFoundError(ex))
                return false;

            if (IsServerError(ex))
                return false;

            if (IsTimeoutError(ex))
                return false;

            // An ApiException that carries a status means the server answered, so it is not a
            // network error. Without a status, IsTransportError decides when it is true; otherwise
            // the checks below continue.
            var apiEx = FindApiException(ex);
            if (apiEx != null)
            {
                if (apiEx.StatusCode.HasValue)
                    return false;

                if (apiEx.IsTransportError)
                    return true;
            }

            if (ex is SocketException)
                return true;

            if (ex is WebException web)
            {
                if (web.Status == WebExceptionStatus.NameResolutionFailure ||
                    web.Status == WebExceptionStatus.ConnectFailure ||
                    web.Status == WebExceptionStatus.SendFailure ||
                    web.Status == WebExceptionStatus.ReceiveFailure ||
                    web.Status == WebExceptionStatus.ConnectionClosed ||
                    web.Status == WebExceptionStatus.SecureChannelFailure ||
                    web.Status == WebExceptionStatus.TrustFailure ||
                    web.Status == WebExceptionStatus.Timeout)
                {
                    return true;
                }
            }

            // An IOException counts only when its direct inner exception is a SocketException or a
            // WebException.
            if (ex is System.IO.IOException ioEx)
            {
                var inner = ioEx.InnerException;
                if (inner is SocketException || inner is WebException)
                    return true;
            }

            if (ex is HttpRequestException httpEx)
            {
                // When there is an inner exception, its result is returned as it stands, and the
                // generic inner check at the end is never reached.
                if (httpEx.InnerException != null)
                    return IsNetworkError(httpEx.InnerException);

                if (!string.IsNullOrWhiteSpace(httpEx.Message))
                {
                    // With no inner exception, a status number in the text means the server
                    // replied. For example, "...status code...503" returns false here, because
                    // IsServerError does not look for "503" in text.
                    if (httpEx.Message.IndexOf("500", StringComparison.Ordinal) >= 0 ||
                        httpEx.Message.IndexOf("400", StringComparison.Ordinal) >= 0 ||
                        httpEx.Message.IndexOf("404", StringComparison.Ordinal) >= 0 ||
                        httpEx.Message.IndexOf("401", StringComparison.Ordinal) >= 0 ||
                        httpEx.Message.IndexOf("403", StringComparison.Ordinal) >= 0 ||
                        httpEx.Message.IndexOf("502", StringComparison.Ordinal) >= 0 ||
                        httpEx.Message.IndexOf("503", StringComparison.Ordinal) >= 0 ||
                        httpEx.Message.IndexOf("504", StringComparison.Ordinal) >= 0)
                    {
                        return false;
                    }
                }

                return true;
            }

            if (ex.InnerException != null && IsNetworkError(ex.InnerException))
                return true;

            return false;
        }

        /// <summary>
        /// The order of the checks is the priority. For example, an ApiException with 503 is
        /// neither unauthorized nor not found, so it gets ServerUnavailableMessage. Null means the
        /// user cancelled, and callers should then show nothing.
        /// </summary>
        public static string GetUserFriendlyMessage(Exception ex, System.Threading.CancellationToken cancellationToken = default)
        {
            if (ex == null)
                return GenericMessage;

            if (IsUserCancellation(ex, cancellationToken))
                return null;

            if (IsUnauthorizedError(ex))
                return SessionExpiredMessage;

            // Every 404 maps to the attachment message, whatever the request was for.
            if (IsNotFoundError(ex))
                return AttachmentNoLongerAvailableMessage;

            if (IsServerUnavailable(ex))
                return ServerUnavailableMessage;

            if (IsServerError(ex))
                return ServerGenericMessage;

            if (IsTimeoutError(ex, cancellationToken))
                return RequestTimedOutMessage;

            if (IsNetworkError(ex))
                return NetworkMessage;

            // An InvalidOperationException whose text contains "(403)" is shown to the user with
            // its own message unchanged.
            if (ex is InvalidOperationException invEx && invEx.Message.Contains("(403)"))
                return invEx.Message;

            return GenericMessage;
        }

        /// <summary>
        /// The "message" (else "detail", "title" or "error") of a JSON error body. An empty or
        /// non-JSON body, or one without such a field, gives the fallback.
        /// </summary>
        public static async Task<string> ExtractServerDetailsAsync(HttpResponseMessage response, string fallback)
        {
            try
            {
                // A null response or null content is treated like an empty body and returns the
                // fallback.
                var body = response?.Content == null ? null : await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body))
                    return fallback;

                // JToken.Parse throws on text that is not JSON, and the catch below absorbs that.
                // A top-level array or scalar is not a JObject and also ends at the fallback.
                if (JToken.Parse(body) is JObject json)
                {
                    foreach (var field in new[] { "message", "detail", "title", "error" })
                    {
                        // The lookup ignores case, so "Message" matches. A value that is not a
                        // string comes back as its JSON text; for example, a nested object is
                        // returned in its serialized form.
                        var value = json.GetValue(field, StringComparison.OrdinalIgnoreCase)?.ToString();
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }
            }
            catch (Exception)
            {
                // Unparsable text falls through to the fallback.
            }
            return fallback;
        }

        /// <summary>
        /// Precedence is 401, then 502 to 504, then any other status of 500 or more, then 404. Any
        /// other status, 2xx included, returns serverMessage when it has text, for example 400 with
        /// "Invalid name" returns "Invalid name". A null response skips straight to serverMessage
        /// or GenericMessage.
        /// </summary>
        public static string GetResponseMessage(HttpResponseMessage response, string serverMessage)
        {
            if (IsUnauthorizedResponse(response))
                return SessionExpiredMessage;


            if (response != null)
            {
                if (response.StatusCode == HttpStatusCode.BadGateway ||
                    response.StatusCode == HttpStatusCode.ServiceUnavailable ||
                    response.StatusCode == HttpStatusCode.GatewayTimeout)
                {
                    return ServerUnavailableMessage;
                }

                if ((int)response.StatusCode >= 500)
                    return ServerGenericMessage;

                if (response.StatusCode == HttpStatusCode.NotFound)
                    return AttachmentNoLongerAvailableMessage;
            }
            if (string.IsNullOrWhiteSpace(serverMessage))
                return GenericMessage;

            return serverMessage;
        }
    }
}
