/*
 * Collects vehicle and ECU details for an ORI file request and sends them to the support ticket
 * endpoint. The car and ECU dropdowns cascade: brands are loaded once at construction, and picking
 * a car brand or model refills the lists below it from VehicleDataService and clears the ECU
 * selections. When the request command runs, the inputs are checked in a fixed order and turned
 * into one plain-text message. That message goes out either as a multipart upload with a file and
 * upload progress, or through SupportTicketService without a file. On success the ticket list is
 * invalidated and the app navigates to it.
 */
using PelsaRix.Client.Helper;
using PelsaRix.Client.Services;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Shared.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.UserServices;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Client.AppHelper;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PelsaRix.Client.ViewModels.ServiceRequests.Core
{
    /// <summary>
	/// ViewModel for the Request ECU/ORI Files screen.
	/// </summary>
    public class RequestEcuOriFilesViewModel : SupportBaseViewModel
    {
        #region Fields

        /// <summary>
        /// Not readonly because InitializeVehicleDataService assigns it after construction starts.
        /// It stays null if that call throws, and every loader checks for null, so the dropdowns
        /// simply stay unfilled.
        /// </summary>
        private VehicleDataService _vehicleDataService;
        /// <summary>
        /// Used only by SendWithoutFile. The file upload path builds its own HTTP client instead.
        /// </summary>
        private readonly SupportTicketService _supportTicketService;

        // Car Selection + ECU Selection fields
        private string _selectedCarBrand;
        private string _selectedCarModel;
        private string _engineType;
        private string _selectedFilteredEcuBrand;
        private string _selectedFilteredEcuModel;

        private string _hardwareVersion;
        private string _softwareVersion;
        private string _swUpgrade;
        private string _selectedTool;
        private string _selectedReadingMethod;
        private string _otherInfo;
        private string _modFilePath;

        #endregion

        #region Command Property

        public ICommand RequestOriFileCommand { get; }
        public ICommand BackCommand { get; }

        #endregion

        #region Collections

        /// <summary>
        /// CarBrands is filled once by LoadBrands. The other three lists are cleared and refilled
        /// by the cascade each time a brand, model or ECU brand is set.
        /// </summary>
        public ObservableCollection<string> CarBrands { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> CarModels { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> FilteredEcuBrands { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> FilteredEcuModels { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Fixed choices for the tool and reading-method pickers. ValidateInputs only checks that a
        /// choice is non-blank, and the chosen text is copied into the message as it is.
        /// </summary>
        public ObservableCollection<string> Tools { get; } = new ObservableCollection<string>
        {
            "KESS",
            "KTAG",
            "Flex",
            "Autotuner",
            "Bitbox"
        };

        public ObservableCollection<string> ReadingMethods { get; } = new ObservableCollection<string>
        {
            "OBD",
            "Bench",
            "Boot"
        };

        #endregion

        #region Properties

        // Car Selection
        public string SelectedCarBrand
        {
            get => _selectedCarBrand;
            // There is no equality check. Assigning the same brand again still runs
            // OnCarBrandChanged, which reloads the models and clears both ECU selections.
            set
            {
                _selectedCarBrand = value;
                OnPropertyChanged(nameof(SelectedCarBrand));
                OnCarBrandChanged();
            }
        }

        public string SelectedCarModel
        {
            get => _selectedCarModel;
            // Changing the model reloads only the ECU maker list, using the current brand and this
            // new model. CarModels itself is left as it is.
            set
            {
                _selectedCarModel = value;
                OnPropertyChanged(nameof(SelectedCarModel));
                OnCarModelChanged();
            }
        }

        public string EngineType
        {
            get => _engineType;
            set
            {
                _engineType = value;
                OnPropertyChanged(nameof(EngineType));
            }
        }

        // ECU Selection
        public string SelectedFilteredEcuBrand
        {
            get => _selectedFilteredEcuBrand;
            // Setting the ECU brand reloads FilteredEcuModels but does not reset
            // SelectedFilteredEcuModel here. The cascade methods clear that selection themselves
            // right after clearing the ECU brand.
            set
            {
                _selectedFilteredEcuBrand = value;
                OnPropertyChanged(nameof(SelectedFilteredEcuBrand));
                LoadFilteredEcuModels();
            }
        }

        public string SelectedFilteredEcuModel
        {
            get => _selectedFilteredEcuModel;
            set
            {
                _selectedFilteredEcuModel = value;
                OnPropertyChanged(nameof(SelectedFilteredEcuModel));
            }
        }

        public string HardwareVersion
        {
            get => _hardwareVersion;
            set
            {
                _hardwareVersion = value;
                OnPropertyChanged(nameof(HardwareVersion));
            }
        }

        public string SoftwareVersion
        {
            get => _softwareVersion;
            set
            {
                _softwareVersion = value;
                OnPropertyChanged(nameof(SoftwareVersion));
            }
        }

        public string SwUpgrade
        {
            get => _swUpgrade;
            set
            {
                _swUpgrade = value;
                OnPropertyChanged(nameof(SwUpgrade));
            }
        }

        public string SelectedTool
        {
            get => _selectedTool;
            set
            {
                _selectedTool = value;
                OnPropertyChanged(nameof(SelectedTool));
            }
        }

        public string SelectedReadingMethod
        {
            get => _selectedReadingMethod;
            set
            {
                _selectedReadingMethod = value;
                OnPropertyChanged(nameof(SelectedReadingMethod));
            }
        }

        public string OtherInfo
        {
            get => _otherInfo;
            set
            {
                _otherInfo = value;
                OnPropertyChanged(nameof(OtherInfo));
            }
        }

        public string ModFilePath
        {
            get => _modFilePath;
            set
            {
                _modFilePath = value;
                OnPropertyChanged(nameof(ModFilePath));
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The order matters. The commands are created first, then the vehicle service is resolved,
        /// and only then can LoadBrands fill CarBrands, because LoadBrands returns early while the
        /// service is null.
        /// </summary>
        public RequestEcuOriFilesViewModel(SupportTicketService supportTicketService = null)
        {
            _supportTicketService = supportTicketService ?? new SupportTicketService();

            // The request command can run only while _isBusy is false. RequestOriFile is async
            // void, so the command does not wait for the send to finish.
            RequestOriFileCommand  = CreateSessionGuardedCommand(RequestOriFile, () => !_isBusy);
            BackCommand = new RelayCommand(Back, null);

            InitializeVehicleDataService();
            LoadBrands();
        }

        #endregion

        #region Initialization

        private void InitializeVehicleDataService()
        {
            try
            {
                // A service from ServiceLocator is preferred, with a new instance as the fallback
                // when it returns null. If either throws, the error is logged and shown, and the
                // constructor carries on with a null service.
                _vehicleDataService = ServiceLocator.Get<VehicleDataService>() ?? new VehicleDataService(null);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("RequestEcuOriFiles.InitializeVehicleDataService", ex);
                MessageBoxHelper.ShowDialog(
                    Strings.ErrorLoadingVehicleData + ". " + Strings.GenericErrorMessage,
                    Strings.Error,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// With no service, this returns without clearing CarBrands, so the list keeps whatever it
        /// already held, which is empty at construction.
        /// </summary>
        private void LoadBrands()
        {
            if (_vehicleDataService == null) return;

            CarBrands.Clear();
            foreach (var brand in _vehicleDataService.GetBrands())
                CarBrands.Add(brand);
        }

        /// <summary>
        /// Car models are reloaded first. Then the ECU makers are loaded for the new brand and
        /// whatever SelectedCarModel currently holds. Setting SelectedFilteredEcuBrand to null runs
        /// LoadFilteredEcuModels, which clears the list and returns early because the ECU brand is
        /// empty.
        /// </summary>
        private void OnCarBrandChanged()
        {
            LoadCarModelsForBrand(_selectedCarBrand);
            LoadFilteredEcuBrands(_selectedCarBrand);
            FilteredEcuModels.Clear();
            SelectedFilteredEcuBrand = null;
            SelectedFilteredEcuModel = null;
        }

        /// <summary>
        /// Same reset as a brand change, except that CarModels is kept. The ECU makers are reloaded
        /// for the current brand and the new model.
        /// </summary>
        private void OnCarModelChanged()
        {
            LoadFilteredEcuBrands(_selectedCarBrand);
            FilteredEcuModels.Clear();
            SelectedFilteredEcuBrand = null;
            SelectedFilteredEcuModel = null;
        }

        /// <summary>
        /// The list is cleared before the guard, so an empty brand or a missing service leaves it
        /// empty rather than stale.
        /// </summary>
        private void LoadCarModelsForBrand(string brand)
        {
            CarModels.Clear();

            if (string.IsNullOrEmpty(brand) || _vehicleDataService == null) return;

            foreach (var model in _vehicleDataService.GetModelsForBrand(brand))
                CarModels.Add(model);
        }

        /// <summary>
        /// The maker list needs both a brand and a model. The brand comes in as a parameter, while
        /// the model is read from the property.
        /// </summary>
        private void LoadFilteredEcuBrands(string carBrand)
        {
            FilteredEcuBrands.Clear();

            if (string.IsNullOrEmpty(carBrand) ||
                string.IsNullOrEmpty(SelectedCarModel) ||
                _vehicleDataService == null)
                return;

            foreach (var brand in _vehicleDataService.GetEcuMakersForModel(carBrand, SelectedCarModel))
                FilteredEcuBrands.Add(brand);
        }

        /// <summary>
        /// The model list needs all three selections: car brand, car model and ECU brand. If any is
        /// empty, the list is left cleared.
        /// </summary>
        private void LoadFilteredEcuModels()
        {
            FilteredEcuModels.Clear();

            if (string.IsNullOrEmpty(SelectedCarBrand) ||
                string.IsNullOrEmpty(SelectedCarModel) ||
                string.IsNullOrEmpty(SelectedFilteredEcuBrand) ||
                _vehicleDataService == null)
                return;

            foreach (var model in _vehicleDataService.GetEcuModelsForMaker(SelectedCarBrand, SelectedCarModel, SelectedFilteredEcuBrand))
                FilteredEcuModels.Add(model);
        }
        #endregion

        #region Validation

        /// <summary>
        /// Each check stops at the first blank field and shows only that field's warning.
        /// Whitespace-only text counts as blank. For example, with brand and model set and
        /// EngineType set to two spaces, the user sees the engine-type warning and gets false.
        /// OtherInfo and ModFilePath are optional.
        /// </summary>
        private bool ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(SelectedCarBrand))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseSelectCarBrand, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedCarModel))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseSelectCarModel, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(EngineType))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseEnterEngineType, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedFilteredEcuBrand))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseSelectEcuBrand, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedFilteredEcuModel))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseSelectEcuModel, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(HardwareVersion))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseEnterHardwareVersion, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SoftwareVersion))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseEnterSoftwareVersion, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SwUpgrade))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseEnterSwUpgrade, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedTool))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseSelectToolUsed, Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedReadingMethod))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseSelectReadingMethod, Strings.Validation);
                return false;
            }

            return true;
        }
        #endregion

        #region Command Execution

        /// <summary>
        /// Validation runs before anything is shown or sent. Because this method is async void, the
        /// catch below is the only place where failures from either send path are handled.
        /// </summary>
        private async void RequestOriFile()
        {
            if (!ValidateInputs()) return;

            // Each field goes on its own labelled line, then a blank line, then OtherInfo. A null
            // OtherInfo interpolates as an empty string, so the message then ends with two
            // newlines.
            string ecuMessage =
                $"Car Brand: {SelectedCarBrand}\n" +
                $"Car Model: {SelectedCarModel}\n" +
                $"Engine Type: {EngineType}\n" +
                $"ECU Brand: {SelectedFilteredEcuBrand}\n" +
                $"ECU Model: {SelectedFilteredEcuModel}\n" +
                $"HW Version: {HardwareVersion}\n" +
                $"SW Version: {SoftwareVersion}\n" +
                $"SW Upgrade: {SwUpgrade}\n" +
                $"Tool: {SelectedTool}\n" +
                $"Method: {SelectedReadingMethod}\n\n" +
                $"{OtherInfo}";

            // With a file, the request goes as a multipart upload with progress. Without one, it
            // goes through the support ticket service. A timeout or network failure closes the
            // overlay and is shown as an error.
            try
            {
                if (HasFile(ModFilePath))
                {
                    await SendWithFile(ecuMessage, ModFilePath);
                }
                else
                {
                    await SendWithoutFile(ecuMessage);
                }
            }
            catch (Exception ex)
            {
                // The send methods hide the overlay only on their normal path, so it is hidden
                // here when an exception escapes them.
                LoadingOverlay?.Hide();
                ShowUiError(Strings.FileNotSentSuccessfully, ex);
            }
        }

        private async Task SendWithFile(string ecuMessage, string filePath)
        {
            // The file is validated before any overlay appears. If it is invalid, the user gets a
            // warning and nothing is sent; there is no fallback to sending without the file.
            var validation = GetFileValidation().ValidateFile(filePath);
            if (!validation.IsValid)
            {
                MessageBoxHelper.ShowWarning(
                    Strings.FileValidationFailed + ":\n\n" + validation.ErrorMessage + "\n\n" + Strings.PleaseSelectDifferentFile,
                    Strings.InvalidFile);
                return;
            }

            AppLogger.Log("RequestOriFile: sending with file upload.");

            // The overlay is switched to upload-progress mode and set to 0 before the request
            // starts, so stale progress is not shown.
            LoadingOverlay?.ShowUploadProgress(Strings.PreparingUpload, allowCancel: false);
            LoadingOverlay?.UpdateProgress(0, Strings.PreparingUpload);

            // The upload gets its own client with a 120-second timeout, disposed after the send.
            // The bearer token is read from TokenStore at send time.
            using var uploadClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(120),
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", TokenStore.GetAccessToken()) }
            };
            // The wrapper sends the request through uploadClient. The using declaration disposes
            // uploadClient when this method returns.
            var httpClient = new ProgressHttpClient(uploadClient);

            string url = ConstantsComon.Api.SupportApiUrlUploadTicket;

            using var response = await httpClient.PostWithFileProgressAndRefreshAsync(
                url,
                form =>
                {
                    // These form field names, and the file field name "File", are what the upload
                    // request carries. The subject and operation strings match the ones
                    // SendWithoutFile passes, so change them in both places.
                    form.Add(new StringContent(GetCurrentUserId()), "ClientId");
                    form.Add(new StringContent("Request ORI file"), "Subject");
                    form.Add(new StringContent(ecuMessage), "Message");
                    form.Add(new StringContent("ORI File Request"), "Operations");
                },
                filePath,
                fileFieldName: "File",
                progressCallback: (percent, message, bytesSent, totalBytes) =>
                {
                    // Dispatcher.Invoke runs the overlay update on the WPF UI thread, whichever
                    // thread reports progress. It also blocks that thread until the update is
                    // done.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LoadingOverlay?.UpdateProgress(percent, message);
                    });
                },
                pageToken: PageToken
            );

            // Progress is forced to 100 and held for 400 ms before the overlay is hidden. This
            // happens whatever the response status turns out to be.
            LoadingOverlay?.UpdateProgress(100, Strings.UploadComplete);
            await Task.Delay(400);
            LoadingOverlay?.Hide();

            // On success, the ticket list is marked invalid before navigating, so the ticket list
            // reflects the new request.
            if (response.IsSuccessStatusCode)
            {
                AppLogger.Log("RequestOriFile: file upload successful.");
                MessageBoxHelper.ShowInfo(Strings.FileSentSuccessfully, Strings.Success);
                TicketListViewModel.Invalidate();
                NavigationService.Instance.NavigateTo(ViewKeys.TicketList);
            }
            else
            {
                // When TryMarkSessionExpired returns true, sending is disabled and the method
                // returns without reading the body or showing an error dialog.
                if (TryMarkSessionExpired(response))
                {
                    IsSendEnabled = false;
                    return;
                }
                // In other failures, the body is read for the log and for the message built by
                // SupportErrorHelper. The log line records the numeric status code.
                string error = await response.Content.ReadAsStringAsync();
                AppLogger.Log($"RequestOriFile: file upload failed -> {(int)response.StatusCode} {error}");
                MessageBoxHelper.ShowDialog(
                    Strings.FileNotSentSuccessfully + "\n" + SupportErrorHelper.GetResponseMessage(response, error),
                    Strings.Error,
                    MessageBoxImage.Error);
            }
        }

        private async Task SendWithoutFile(string ecuMessage)
        {
            AppLogger.Log("RequestOriFile: sending without file.");

            // A plain loading indicator is used here because there is no file whose progress could
            // be reported.
            LoadingOverlay?.ShowLoading(Strings.SendingMessage);

            // This call is outside the try, so if it throws, the finally never runs. The exception
            // then reaches RequestOriFile, which hides the overlay.
            var response = await _supportTicketService.SendSupportTicketAsync(
                GetCurrentUserId(),
                "Request ORI file",
                ecuMessage,
                ConstantsComon.Api.SupportApiUrlUploadTicket,
                new List<string> { "ORI File Request" },
                pageToken: PageToken
            );

            try
            {
                LoadingOverlay?.Hide();

                if (response.IsSuccessStatusCode)
                {
                    AppLogger.Log("RequestOriFile: request sent successfully.");
                    MessageBoxHelper.ShowInfo(Strings.FileSentSuccessfully, Strings.Success);
                    TicketListViewModel.Invalidate();
                    NavigationService.Instance.NavigateTo(ViewKeys.TicketList);
                }
                else
                {
                    if (TryMarkSessionExpired(response))
                    {
                        IsSendEnabled = false;
                        return;
                    }
                    string error = await response.Content.ReadAsStringAsync();
                    AppLogger.Log($"RequestOriFile: request failed -> {(int)response.StatusCode} {error}");
                    MessageBoxHelper.ShowDialog(
                        Strings.FileNotSentSuccessfully + "\n" + SupportErrorHelper.GetResponseMessage(response, error),
                        Strings.Error,
                        MessageBoxImage.Error);
                }
            }
            finally
            {
                // This runs on every path after a response exists, including the early return for
                // an expired session. The null check covers a null response.
                response?.Dispose();
            }
        }
        #endregion

        #region Navigation

        private void Back()
        {
            // With an expired session, Back leads to sign-in rather than the ECU services menu.
            NavigationService.Instance.NavigateTo(IsSessionExpired ? ViewKeys.SignIn : ViewKeys.EcuServicesMenu);
        }

        #endregion
    }
}
