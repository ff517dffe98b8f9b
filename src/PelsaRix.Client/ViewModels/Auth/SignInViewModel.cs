/*
 * Drives the sign-in page: the constructor resets the shared session user, marks the page busy and
 * starts a background attempt to restore a session from the stored refresh token, pre-filling the
 * form with remembered credentials. A manual login checks the two fields, adds hardware and
 * app-version details to the shared user, posts it as JSON and turns the HTTP result into an
 * AuthResponse. From that response the page saves tokens and opens the main menu, redirects to the
 * update view, shows the email-verification panel, or shows a message. The isBusy flag stops a
 * login from overlapping another one or the restore, and each flow clears it before its normal
 * returns. The user and activation flag live in SessionState, which the rest of the client also
 * reads.
 */
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.Shared.Helpers;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.State;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Models;
using Markdig.Extensions.TaskLists;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PelsaRix.Client.ViewModels.Auth
{
    public class SignInViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Plain flag kept in step with Isloading by chained assignments. LoginClick reads it to
        /// refuse a second attempt while a login or the silent restore is still running.
        /// </summary>
        private bool isBusy;

        /// <summary>
        /// Static and backed by SessionState, so every instance and any other code reading
        /// SessionState.CurrentUser share the same User object.
        /// </summary>
        public static User user { get => SessionState.CurrentUser; set => SessionState.CurrentUser = value; }
        public static bool Activated { get => SessionState.IsActivated; set => SessionState.IsActivated = value; }

        public SignInViewModel()
        {
            // A fresh User drops any password, hardware data or version left from an earlier
            // sign-in before the form is used.
            user = new User();

            LoginClickCommand = new RelayCommand(LoginClick);

            PasswordTxt = string.Empty;
            // Starts true, so unless the box is cleared, a successful login keeps its tokens and
            // stores the entered identifier and password.
            RememberMe = true;

            // Busy from the start, so a login click during the silent restore is refused until the
            // restore's finally block clears the flag.
            Isloading = isBusy = true;
            InfosTxt = Strings.SignIn_PleaseWait;

            // Silent sign-in: if a refresh token is on disk, try it first.
            // On any failure we fall through to the manual login form quietly.
            _ = TrySilentRestoreAsync();
        }

        /// <summary>
        /// Try to refresh an access token using the refresh token already on disk.
        /// Called from the constructor so the user either lands in the main menu
        /// or on the sign-in form with remembered credentials pre-filled.
        /// All exceptions are swallowed and logged because a failed silent restore
        /// must never blow up the sign-in page.
        /// </summary>
        private async Task TrySilentRestoreAsync()
        {
            try
            {
                // Move token store reads off the UI thread
                var refreshTask = Task.Run(() =>
                {
                    var phone = TokenStore.GetRememberedIdentifier();
                    var password = TokenStore.GetRememberedPassword();
                    var refreshToken = TokenStore.GetRefreshToken();
                    return (phone, password, refreshToken);
                });

                // The tuple is unpacked here so the property setters below, which raise
                // PropertyChanged, run in this method and not inside Task.Run.
                var (phone, password, refreshToken) = await refreshTask;

                var expiryTask = Task.Run(() =>
                {
                    return TokenStore.GetRefreshTokenExpiresAtUtc();
                });

                await expiryTask;

                // The remembered values fill the form before the token check, so the form is
                // pre-filled even when there is no refresh token.
                PhoneNumberTxt = phone;
                PasswordTxt = password;

                // With no refresh token there is nothing to try, and the form is released at once.
                // The finally block then repeats the same reset.
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    Isloading = isBusy = false;
                    InfosTxt = "";
                    return;
                }

                // Only a true result continues. False leaves the user on the form, and finally
                // clears the busy state.
                var ok = await RefreshCoordinator.TryRefreshAsync();
                if (ok)
                {
                    // Same post-login sequence as the manual path in LoginClick: reset
                    // expired-session handling, mark activated, await subscription state before
                    // navigating, then start ticket sync, data sync and the update check without
                    // awaiting them.
                    SessionExpiredHandler.Reset();
                    Activated = true;
                    await LoadSubscriptionStateAsync();
                    NavigationService.Instance.NavigateTo(ViewKeys.EcuServicesMenu);
                    Services.Sync.TicketSyncCoordinator.Instance.Start();
                    Helper.DataSyncManager.SyncAllAsync();
                    CheckOptionalUpdateAsync();
                }
            }
            catch (Exception ex)
            {
                // After logging, the finally block below still runs and releases the form.
                Helper.AppLogger.LogError("SignInViewModel.TrySilentRestoreAsync", ex);
                // Silent restore failed — show login screen (no error shown since
                // this is background bootstrap, not a critical user action).
            }
            finally
            {
                // Runs after success, the early return and exceptions alike, so the busy state and
                // message are cleared even after navigating away.
                Isloading = isBusy = false;
                InfosTxt = "";
            }
        }

        public ICommand LoginClickCommand { get; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private string _PhoneNumberTxt;
        public string PhoneNumberTxt
        {
            get { return _PhoneNumberTxt; }
            set { _PhoneNumberTxt = value; OnPropertyChanged("PhoneNumberTxt"); }
        }

        private string _PasswordTxt;
        public string PasswordTxt
        {
            get { return _PasswordTxt; }
            set { _PasswordTxt = value; OnPropertyChanged("PasswordTxt"); }
        }

        private bool _Isloading;
        public bool Isloading
        {
            get { return _Isloading; }
            set { _Isloading = value; OnPropertyChanged("Isloading"); }
        }

        private string _InfosTxt;
        public string InfosTxt
        {
            get { return _InfosTxt; }
            // Also notifies InfosTxtVisibility, because that property is computed from InfosTxt
            // and has no setter of its own to raise it.
            set { _InfosTxt = value; OnPropertyChanged("InfosTxt"); OnPropertyChanged("InfosTxtVisibility"); }
        }

        /// <summary>
        /// Null or "" gives Collapsed. Any other text, even a single space, gives Visible.
        /// </summary>
        public Visibility InfosTxtVisibility =>
            !string.IsNullOrEmpty(InfosTxt) ? Visibility.Visible : Visibility.Collapsed;

        private bool _RememberMe;
        public bool RememberMe
        {
            get { return _RememberMe; }
            set { _RememberMe = value; OnPropertyChanged("RememberMe"); }
        }

        // --- Email Verification: set when login returns 403 EmailNotVerified ---
        private bool _IsEmailVerificationRequired;
        /// <summary>True when the user exists but hasn't verified their email yet.</summary>
        public bool IsEmailVerificationRequired
        {
            get { return _IsEmailVerificationRequired; }
            // Private setter. Only LoginClick sets it, to true, and nothing in this class sets it
            // back to false.
            private set { _IsEmailVerificationRequired = value; OnPropertyChanged("IsEmailVerificationRequired"); }
        }

        private string _VerificationMaskedEmail;
        /// <summary>Masked form of the registered email.</summary>
        public string VerificationMaskedEmail
        {
            get { return _VerificationMaskedEmail; }
            private set { _VerificationMaskedEmail = value; OnPropertyChanged("VerificationMaskedEmail"); }
        }

        /// <summary>
        /// Holds the identifier as it was when the verification response arrived, separate from
        /// later edits to PhoneNumberTxt.
        /// </summary>
        public string PendingVerificationPhone { get; private set; }

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Handles the login command: guard, validate, authenticate, then branch on the
        /// AuthResponse. Busy is set first, so each branch that returns early clears it itself.
        /// </summary>
        private async void LoginClick()
        {
            if (isBusy)
            {
                // A repeated click only adds another "please wait" line to the message and starts
                // no second request.
                InfosTxt = InfosTxt + "\n" + Strings.SignIn_PleaseWait;
                return;
            }

            Isloading = isBusy = true;
            InfosTxt = Strings.SignIn_SendingDataPleaseWait;

            // Null or empty input fails here, but whitespace-only input passes on to the server.
            if (string.IsNullOrEmpty(PhoneNumberTxt))
            {
                InfosTxt = "Email or Phone is required.";
                Isloading = isBusy = false;
                return;
            }

            if (string.IsNullOrEmpty(PasswordTxt))
            {
                InfosTxt = Strings.Validation_PasswordRequired;
                Isloading = isBusy = false;
                return;
            }

            // The entered values go into the shared session user, which is the object
            // AuthenticateUser serializes.
            user.Password = PasswordTxt;

            user.PhoneNumber = PhoneNumberTxt;

            // Hardware identity and app version are collected on each attempt and sent along with
            // the credentials.
            var IdentityGeneratorInfo = new IdentityGeneratorInfo();
            var HardwareInformation = IdentityGeneratorInfo.Update();
            user.HardwareHash = HardwareInformation.HardwareHash;
            user.HardwareInformation = HardwareInformation;
            user.AppVersion = Infrastructure.ApplicationInfo.AppVersion;
            var userResponse = await AuthenticateUser(user);
            // success.Bool is true only when AuthenticateUser got a 2xx status and a non-null
            // parsed body.
            if (userResponse is not null && userResponse.success.Bool)
            {
                // Apply persistence choice first so SaveTokens routes to the right store.
                TokenStore.IsPersistenceEnabled = RememberMe;
                // With RememberMe off, empty strings are stored, which replaces any credentials
                // remembered earlier.
                TokenStore.SetRememberedCredentials(RememberMe ? PhoneNumberTxt : string.Empty, RememberMe ? PasswordTxt : string.Empty);

                // Checked before the tokens are saved, so on this path no tokens are stored and
                // the user is not activated.
                if (userResponse.updateRequired)
                {
                    // Upgrade required — redirect the client to the UpdateRequired view.
                    NavigationService.Instance.NavigateTo(ViewKeys.UpdateRequired, userResponse);
                    Isloading = isBusy = false;
                    return;
                }

                // A successful response without a token skips this block, and the method ends with
                // busy cleared.
                if (!string.IsNullOrEmpty(userResponse.Token))
                {
                    TokenStore.SaveTokens(
                        userResponse.Token,
                        userResponse.RefreshToken,
                        userResponse.AccessTokenExpiresAtUtc,
                        userResponse.RefreshTokenExpiresAtUtc);
                    // Reset so future 401s within this fresh session can trigger one new logout event.
                    SessionExpiredHandler.Reset();
                    Activated = true;
                    await LoadSubscriptionStateAsync();
                    NavigationService.Instance.NavigateTo(ViewKeys.EcuServicesMenu);
                    Services.Sync.TicketSyncCoordinator.Instance.Start();
                    Helper.DataSyncManager.SyncAllAsync();
                    CheckOptionalUpdateAsync();
                }
            }
            else if (userResponse is not null && userResponse.EmailNotVerified)
            {
                // Account exists but email hasn't been verified yet.
                // Show the in-page verification panel.
                PendingVerificationPhone = PhoneNumberTxt;
                // The email arrives already masked from AuthenticateUser and is only passed on for
                // display.
                VerificationMaskedEmail = userResponse.MaskedEmail;
                IsEmailVerificationRequired = true;
                // AuthenticateUser already fills MessageStr on this path, so this default text
                // applies only if that message is null.
                InfosTxt = userResponse.success.MessageStr ?? "Please verify your email address before logging in.";
            }
            else if (userResponse is not null && userResponse.success.MessageStr != null)
            {
                // Covers server error messages and the connection-failure text that
                // AuthenticateUser sets for network errors and timeouts.
                InfosTxt = userResponse.success.MessageStr;
            }
            else
            {
                // Reached when userResponse is null or has no message. For example, a 2xx body
                // that deserializes to null makes AuthenticateUser return null.
                InfosTxt = Strings.GenericErrorMessage;
            }

            Isloading = isBusy = false;
        }

        /// <summary>
        /// Runs without being awaited after login, so it never delays navigation. The result is
        /// stored only when it reports compatible, and errors are just logged.
        /// </summary>
        private async Task CheckOptionalUpdateAsync()
        {
            try
            {
                var gateResult = await Services.Versioning.ApiVersionGateService.CheckCompatibilityAsync(Infrastructure.ApplicationInfo.AppVersion);
                if (gateResult != null && gateResult.IsCompatible)
                {
                    State.SessionState.VersionGateResult = gateResult;
                }
            }
            catch (Exception ex)
            {
                Helper.AppLogger.LogError("CheckOptionalUpdateAsync", ex);
            }
        }

        /// <summary>
        /// Loads subscription state through the service locator if the service is registered, and
        /// does nothing otherwise. Exceptions are logged and never reach the caller.
        /// </summary>
        private async Task LoadSubscriptionStateAsync()
        {
            try
            {
                if (Infrastructure.ServiceLocator.IsRegistered<Services.ISubscriptionStateService>())
                {
                    await Infrastructure.ServiceLocator.Get<Services.ISubscriptionStateService>().LoadSubscriptionStateAsync();
                }
            }
            catch (Exception ex)
            {
                Helper.AppLogger.LogError("LoadSubscriptionStateAsync via Service", ex);
            }
        }

        /// <summary>
        /// Posts the user as JSON and turns each outcome into an AuthResponse carrying a message
        /// object. The one exception is a 2xx body that deserializes to null: then null is
        /// returned.
        /// </summary>
        async Task<AuthResponse> AuthenticateUser(User user)
        {
            // Default response with a non-null success, so every failure branch can set MessageStr
            // on it directly.
            var userResponse = new AuthResponse { success = new Message() };
            try
            {
                // Log the login attempt (without password)
                AppLogger.Log($"Login attempt for: {user.PhoneNumber}");

                var jsonAuth = JsonConvert.SerializeObject(user);
                var httpContent = new StringContent(jsonAuth, Encoding.UTF8, "application/json");
                var httpResult = await client.PostAsync(ConstantsComon.Api.UserApiUrlAuth, httpContent);

                if (httpResult.IsSuccessStatusCode)
                {
                    var contents = await httpResult.Content.ReadAsStringAsync();
                    userResponse = JsonConvert.DeserializeObject<AuthResponse>(contents);
                    if (userResponse != null)
                    {
                        // Whatever success value the server sent is replaced here, so callers see
                        // Bool true for any parsed 2xx body.
                        userResponse.success = new Message { Bool = true };
                        AppLogger.Log($"Login successful for: {user.PhoneNumber}");
                    }
                }
                else
                {
                    string responseBody = await httpResult.Content.ReadAsStringAsync();
                    // Detect 403 EmailNotVerified so the caller can show the
                    // in-page verification panel instead of a generic error.
                    if (httpResult.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        try
                        {
                            var body = Newtonsoft.Json.JsonConvert.DeserializeObject<Client.Models.Auth.EmailNotVerifiedResponse>(responseBody);
                            if (body?.Code == "EmailNotVerified")
                            {
                                userResponse.EmailNotVerified = true;
                                userResponse.MaskedEmail = body.MaskedEmail;
                                userResponse.success.MessageStr = body.Message ?? "Please verify your email address before logging in.";
                                AppLogger.Log($"Login blocked (EmailNotVerified) for: {user.PhoneNumber}");
                                return userResponse;
                            }
                        }
                        catch { /* not the expected shape — fall through to generic handling */ }
                    }
                    string errorMessage;
                    try
                    {
                        // For example, {"message":"Invalid password"} gives "Invalid password". A
                        // body without that key, or one that cannot be read as a flat string map,
                        // gives the raw body text.
                        var errDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
                        errorMessage = errDict != null && errDict.ContainsKey("message")
                            ? errDict["message"]
                            : responseBody;
                    }
                    catch
                    {
                        errorMessage = responseBody;
                    }
                    userResponse.success.MessageStr = errorMessage;
                    AppLogger.Log($"Login failed for: {user.PhoneNumber} -> {errorMessage}");
                }

                return userResponse;
            }
            catch (HttpRequestException ex)
            {
                // Network failures and timeouts share one connection message. HttpClient reports
                // its own timeout as TaskCanceledException.
                AppLogger.Log($"AuthenticateUser: network error -> {ex.Message}");
                userResponse.success.MessageStr = Strings.Auth_ConnectionFailedCheckInternet;
                return userResponse;
            }
            catch (TaskCanceledException)
            {
                AppLogger.Log("AuthenticateUser: request timed out.");
                userResponse.success.MessageStr = Strings.Auth_ConnectionFailedCheckInternet;
                return userResponse;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("AuthenticateUser", ex);
                userResponse.success.MessageStr = Strings.GenericErrorMessage;
                return userResponse;
            }
        }

        /// <summary>
        /// One static HttpClient is shared by all instances and reused for every login attempt.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
    }
}
