/*
 * Drives a two-phase sign-up screen: a registration form, then an email-code verification step.
 * RegisterClick validates the form and sends it; when the server reports success and asks for
 * verification, it stores the identifier, flips IsVerificationPending (hiding the form and
 * enabling Verify and Resend) and starts a 120-second resend countdown. VerifyClick and
 * ResendClick then send the typed code or request a new one using that stored identifier. The
 * isBusy flag, mirrored into Isloading, allows one request at a time and gates all three commands;
 * every handler clears it in a finally block. The static PendingVerificationState lets a new
 * instance open directly in verification mode and resend a code on its own.
 */
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.Models.Auth;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.ViewModels;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PelsaRix.Client.ViewModels.Auth
{
    public class SignUpViewModel : INotifyPropertyChanged
    {
        private readonly IAuthApiClient _authApiClient;
        private bool isBusy;
        private CancellationTokenSource _cooldownCts;
        /// <summary>
        /// Shown by the countdown as "Resend in 2:00" at the start.
        /// </summary>
        private const int ResendCooldownSeconds = 120;

        public SignUpViewModel() : this(new AuthApiClient()) { }

        public SignUpViewModel(IAuthApiClient authApiClient)
        {
            _authApiClient = authApiClient;
            Isloading = isBusy = false;
            InfosTxt = string.Empty;

            // isBusy is a plain field, so these predicates are only re-read when commands are
            // re-queried; that is why every change to it is followed by
            // CommandManager.InvalidateRequerySuggested.
            RegisterClickCommand = new RelayCommand(RegisterClick, () => !isBusy);

            bool autoResend = false;
            // The handed-over state is read once and cleared, so any later instance starts on the
            // registration form.
            if (PendingVerificationState != null)
            {
                _RegisteredIdentifier = PendingVerificationState.Item1;
                MaskedEmail = PendingVerificationState.Item2;
                IsVerificationPending = true;
                PendingVerificationState = null;
                autoResend = true;
            }

            VerifyCommand = new RelayCommand(VerifyClick, () => !isBusy && IsVerificationPending);
            ResendCommand = new RelayCommand(ResendClick, () => !isBusy && IsVerificationPending && !IsResendOnCooldown);

            if (autoResend)
            {
                // Queued on the dispatcher instead of called inline, so it runs after the
                // constructor has returned; IsResendOnCooldown is still false here, so
                // ResendClick's guard lets it through.
                Application.Current.Dispatcher.InvokeAsync(ResendClick);
            }
        }

        public ICommand RegisterClickCommand { get; }
        public ICommand VerifyCommand { get; }
        public ICommand ResendCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        private string _NameTxt;
        public string NameTxt
        {
            get => _NameTxt;
            set
            {
                _NameTxt = value;
                OnPropertyChanged(nameof(NameTxt));
            }
        }

        private string _PhoneNumberTxt;
        public string PhoneNumberTxt
        {
            get => _PhoneNumberTxt;
            set
            {
                _PhoneNumberTxt = value;
                OnPropertyChanged(nameof(PhoneNumberTxt));
            }
        }

        private string _EmailTxt;
        public string EmailTxt
        {
            get => _EmailTxt;
            set
            {
                _EmailTxt = value;
                OnPropertyChanged(nameof(EmailTxt));
            }
        }

        private string _WorkshopNameTxt;
        public string WorkshopNameTxt
        {
            get => _WorkshopNameTxt;
            set
            {
                _WorkshopNameTxt = value;
                OnPropertyChanged(nameof(WorkshopNameTxt));
            }
        }

        private string _PasswordTxt;
        public string PasswordTxt
        {
            get => _PasswordTxt;
            set
            {
                _PasswordTxt = value;
                OnPropertyChanged(nameof(PasswordTxt));
            }
        }

        private string _ConfirmPasswordTxt;
        public string ConfirmPasswordTxt
        {
            get => _ConfirmPasswordTxt;
            set
            {
                _ConfirmPasswordTxt = value;
                OnPropertyChanged(nameof(ConfirmPasswordTxt));
            }
        }

        private bool _Isloading;
        public bool Isloading
        {
            get => _Isloading;
            set
            {
                _Isloading = value;
                OnPropertyChanged(nameof(Isloading));
            }
        }

        private string _InfosTxt;
        public string InfosTxt
        {
            get => _InfosTxt;
            set
            {
                _InfosTxt = value;
                OnPropertyChanged(nameof(InfosTxt));
                // InfosTxtVisibility is derived from this text, so it is notified alongside it.
                OnPropertyChanged(nameof(InfosTxtVisibility));
            }
        }

        public Visibility InfosTxtVisibility
        {
            get
            {
                // Null or empty collapses the message area; whitespace-only text still counts as
                // visible.
                return !string.IsNullOrEmpty(InfosTxt) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Static and shared by every instance: Item1 is the identifier sent to the server, Item2
        /// the masked email shown to the user.
        /// </summary>
        public static Tuple<string, string> PendingVerificationState { get; set; }

        private bool _IsVerificationPending;
        public bool IsVerificationPending
        {
            get => _IsVerificationPending;
            private set
            {
                _IsVerificationPending = value;
                OnPropertyChanged(nameof(IsVerificationPending));
                OnPropertyChanged(nameof(IsRegistrationFormVisible));
                // This flag feeds the CanExecute of Verify and Resend, so commands are re-queried
                // whenever it changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsRegistrationFormVisible => !IsVerificationPending;

        private string _MaskedEmail;
        public string MaskedEmail
        {
            get => _MaskedEmail;
            private set
            {
                _MaskedEmail = value;
                OnPropertyChanged(nameof(MaskedEmail));
            }
        }

        private string _VerificationCode;
        public string VerificationCode
        {
            get => _VerificationCode;
            set
            {
                _VerificationCode = value;
                OnPropertyChanged(nameof(VerificationCode));
            }
        }

        private bool _IsResendOnCooldown;
        public bool IsResendOnCooldown
        {
            get => _IsResendOnCooldown;
            private set
            {
                _IsResendOnCooldown = value;
                OnPropertyChanged(nameof(IsResendOnCooldown));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string _ResendCooldownLabel;
        public string ResendCooldownLabel
        {
            get => _ResendCooldownLabel;
            private set
            {
                _ResendCooldownLabel = value;
                OnPropertyChanged(nameof(ResendCooldownLabel));
            }
        }

        /// <summary>
        /// Sent as the Identifier of both the verify and the resend request.
        /// </summary>
        private string _RegisteredIdentifier;

        private async void RegisterClick()
        {
            // Repeats the CanExecute test because the method is async void and could otherwise be
            // entered twice while a request is awaited.
            if (isBusy) return;
            if (!ValidateRegistrationForm()) return;

            Isloading = isBusy = true;
            CommandManager.InvalidateRequerySuggested();
            InfosTxt = Strings.SignIn_SendingDataPleaseWait;

            try
            {
                var request = new CustomerRegistrationRequest
                {
                    Name = NameTxt,
                    PhoneNumber = PhoneNumberTxt,
                    Email = EmailTxt,
                    Password = PasswordTxt,
                    WorkshopName = WorkshopNameTxt
                };

                var response = await _authApiClient.RegisterAsync(request);

                // A null response is treated as a connection failure and leaves the form as it
                // was.
                if (response == null)
                {
                    InfosTxt = Strings.Auth_ConnectionFailedCheckInternet;
                    return;
                }

                // Any other outcome, including Success without RequiresVerification, drops to the
                // final message line and keeps the form shown.
                if (response.Success && response.RequiresVerification)
                {
                    // Form validation requires a non-blank email, so on this path the identifier
                    // is the email text.
                    _RegisteredIdentifier = !string.IsNullOrWhiteSpace(EmailTxt) ? EmailTxt : PhoneNumberTxt;
                    MaskedEmail = response.MaskedEmail;
                    InfosTxt = response.Message ?? "Registration successful. Please check your email for the verification code.";
                    IsVerificationPending = true;
                    // The server has just sent a code, so resending is blocked for the full period
                    // straight away.
                    StartResendCooldown(ResendCooldownSeconds);
                    return;
                }

                InfosTxt = response.Message ?? "Registration failed. Please try again.";
            }
            finally
            {
                // Runs on the early returns as well, so the busy state and the commands are
                // restored on every path out of the try block.
                Isloading = isBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void VerifyClick()
        {
            if (isBusy || !IsVerificationPending) return;

            // The length test counts the untrimmed text while Trim is applied only when building
            // the request, and any six characters pass, digits or not.
            if (string.IsNullOrWhiteSpace(VerificationCode) || VerificationCode.Length != 6)
            {
                InfosTxt = "Please enter the 6-digit verification code from your email.";
                return;
            }

            Isloading = isBusy = true;
            CommandManager.InvalidateRequerySuggested();
            InfosTxt = Strings.SignIn_SendingDataPleaseWait;

            try
            {
                var request = new VerifyEmailRequest
                {
                    Identifier = _RegisteredIdentifier,
                    Code = VerificationCode.Trim()
                };

                var response = await _authApiClient.VerifyEmailAsync(request);

                if (response == null)
                {
                    InfosTxt = Strings.Auth_ConnectionFailedCheckInternet;
                    return;
                }

                if (response.Success)
                {
                    // Stops the countdown loop so it no longer writes to this view model after
                    // leaving the screen.
                    _cooldownCts?.Cancel();
                    InfosTxt = "Email verified successfully! You can now log in.";
                    // isBusy stays true during this 1.8-second pause, so all buttons stay disabled
                    // while the success message is shown.
                    await Task.Delay(1800);
                    // Returns to the previous page in the frame, or to Home when there is none.
                    NavigationService.Instance.GoBack();
                    return;
                }

                InfosTxt = response.Message ?? "Verification failed. Please check your code and try again.";
                // A rejected code is cleared so the user types a fresh one.
                VerificationCode = string.Empty;
            }
            finally
            {
                Isloading = isBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ResendClick()
        {
            if (isBusy || !IsVerificationPending || IsResendOnCooldown) return;

            Isloading = isBusy = true;
            CommandManager.InvalidateRequerySuggested();
            InfosTxt = "Resending verification code...";

            try
            {
                var request = new ResendVerificationRequest
                {
                    Identifier = _RegisteredIdentifier
                };

                var response = await _authApiClient.ResendVerificationAsync(request);

                if (response == null)
                {
                    InfosTxt = Strings.Auth_ConnectionFailedCheckInternet;
                    return;
                }

                if (response.Success)
                {
                    InfosTxt = response.Message ?? "A new verification code has been sent to your email.";
                    VerificationCode = string.Empty;
                    // A successful resend restarts the full 120-second countdown.
                    StartResendCooldown(ResendCooldownSeconds);
                    return;
                }

                // The server refused because of its own rate limit; for example SecondsRemaining
                // 45 starts a countdown showing "Resend in 45s", and 0 re-enables Resend at once.
                if (response.SecondsRemaining.HasValue)
                {
                    InfosTxt = response.Message ?? "Please wait before requesting a new code.";
                    StartResendCooldown(response.SecondsRemaining.Value);
                    return;
                }

                InfosTxt = response.Message ?? "Could not resend the code. Please try again.";
            }
            finally
            {
                Isloading = isBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool ValidateRegistrationForm()
        {
            if (string.IsNullOrWhiteSpace(NameTxt))
            {
                InfosTxt = "Name is required.";
                return false;
            }
            // Only the presence of "@" is checked; phone number and workshop name are not
            // validated.
            if (string.IsNullOrWhiteSpace(EmailTxt) || !EmailTxt.Contains("@"))
            {
                InfosTxt = "A valid Email Address is required.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(PasswordTxt))
            {
                InfosTxt = Strings.Validation_PasswordRequired;
                return false;
            }
            // Checked only after the non-blank test; for example "abc12" has 5 characters and is
            // rejected.
            if (PasswordTxt.Length < 6)
            {
                InfosTxt = "Password must be at least 6 characters long.";
                return false;
            }
            // Ordinal string comparison, so a null or differently-cased confirmation fails.
            if (PasswordTxt != ConfirmPasswordTxt)
            {
                InfosTxt = "Passwords do not match.";
                return false;
            }
            return true;
        }

        private void StartResendCooldown(int seconds)
        {
            // Cancelling the previous source ends any running countdown, so only one loop ever
            // writes the label.
            _cooldownCts?.Cancel();
            _cooldownCts = new CancellationTokenSource();
            var token = _cooldownCts.Token;

            IsResendOnCooldown = true;
            // The loop runs on a pool thread and marshals every property change to the UI thread
            // with Dispatcher.Invoke. Example: 125 seconds gives 125 / 60 = 2 and 125 % 60 = 5,
            // shown as "Resend in 2:05"; at 59 it shows "Resend in 59s".
            Task.Run(async () =>
            {
                int remaining = seconds;
                while (remaining > 0 && !token.IsCancellationRequested)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        int minutes = remaining / 60;
                        int secs = remaining % 60;
                        ResendCooldownLabel = minutes > 0
                            ? $"Resend in {minutes}:{secs:D2}"
                            : $"Resend in {secs}s";
                    });
                    // If the token is cancelled during the wait, Task.Delay throws and the task
                    // ends as cancelled without reaching the clean-up below.
                    await Task.Delay(1000, token).ConfigureAwait(false);
                    remaining--;
                }
                // Only a countdown that reaches zero clears the label and re-enables Resend; a
                // cancelled one leaves that to whatever replaced it. With seconds 0 or less the
                // loop is skipped and this runs at once.
                if (!token.IsCancellationRequested)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ResendCooldownLabel = string.Empty;
                        IsResendOnCooldown = false;
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            }, token);
        }

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            // A null property name tells WPF bindings that every property may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
