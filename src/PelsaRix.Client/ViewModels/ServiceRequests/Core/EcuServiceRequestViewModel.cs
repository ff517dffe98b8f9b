using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Resources.Strings;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Models;
using PelsaRix.Shared.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Input;
using static PelsaRix.Client.Models.Constants;

namespace PelsaRix.Client.ViewModels.ServiceRequests.Core
{
    /// <summary>
    /// ViewModel of the ECU IMMO OFF and ECU OTP clone pages: the page id is the service's title.
    /// Send uploads the chosen ECU's EEPROM and flash files (old and new ones for the clone) to
    /// support as a ticket for that service.
    /// </summary>
    public class EcuServiceRequestViewModel : SupportBaseViewModel
    {
        #region Fields

        private readonly string _pageId;

        private string _selectedEcu;
        private string _oldEepTxt;
        private string _oldFlashTxt;
        private string _newEepTxt;
        private string _newFlashTxt;

        #endregion Fields

        public EcuServiceRequestViewModel(string pageId)
        {
            _pageId = pageId;

            SendCommand = CreateSessionGuardedCommand(SendAsync, () => !_isBusy);
            BackCommand = new RelayCommand(Back);
            BrowseOldEepCommand = CreateSessionGuardedCommand(() => Browse(path => OldEepTxt = path), () => !_isBusy);
            BrowseOldFlashCommand = CreateSessionGuardedCommand(() => Browse(path => OldFlashTxt = path), () => !_isBusy);
            BrowseNewEepCommand = CreateSessionGuardedCommand(() => Browse(path => NewEepTxt = path), () => !_isBusy);
            BrowseNewFlashCommand = CreateSessionGuardedCommand(() => Browse(path => NewFlashTxt = path), () => !_isBusy);

            LoadEcus();
        }

        #region Commands

        public ICommand SendCommand { get; }

        public ICommand BackCommand { get; }

        public ICommand BrowseOldEepCommand { get; }

        public ICommand BrowseOldFlashCommand { get; }

        public ICommand BrowseNewEepCommand { get; }

        public ICommand BrowseNewFlashCommand { get; }

        #endregion Commands

        #region Properties

        /// <summary>
        /// Every ECU model of the vehicle list, once each, in alphabetical order.
        /// </summary>
        public ObservableCollection<string> EcuList { get; } = new ObservableCollection<string>();

        public string SelectedEcu
        {
            get => _selectedEcu;
            set
            {
                _selectedEcu = value;
                OnPropertyChanged(nameof(SelectedEcu));
            }
        }

        /// <summary>
        /// EEPROM of the old ECU (clone only).
        /// </summary>
        public string OldEepTxt
        {
            get => _oldEepTxt;
            set
            {
                _oldEepTxt = value;
                OnPropertyChanged(nameof(OldEepTxt));
            }
        }

        /// <summary>
        /// Flash of the old ECU (clone only).
        /// </summary>
        public string OldFlashTxt
        {
            get => _oldFlashTxt;
            set
            {
                _oldFlashTxt = value;
                OnPropertyChanged(nameof(OldFlashTxt));
            }
        }

        public string NewEepTxt
        {
            get => _newEepTxt;
            set
            {
                _newEepTxt = value;
                OnPropertyChanged(nameof(NewEepTxt));
            }
        }

        public string NewFlashTxt
        {
            get => _newFlashTxt;
            set
            {
                _newFlashTxt = value;
                OnPropertyChanged(nameof(NewFlashTxt));
            }
        }

        /// <summary>
        /// The clone page asks for the old ECU's files as well.
        /// </summary>
        private bool IsClone => _pageId == MenuEcu.EcuCloning;

        #endregion Properties

        #region Private Methods

        private void LoadEcus()
        {
            var vehicles = ServiceLocator.Get<VehicleDataService>() ?? new VehicleDataService(null);
            var ecus = from brand in vehicles.GetBrands()
                       from model in vehicles.GetModelsForBrand(brand)
                       from maker in vehicles.GetEcuMakersForModel(brand, model)
                       from ecu in vehicles.GetEcuModelsForMaker(brand, model, maker)
                       select ecu;
            foreach (var ecu in ecus.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
            {
                EcuList.Add(ecu);
            }
        }

        /// <summary>
        /// The files of this page with the label each gets in the message, in upload order.
        /// </summary>
        private List<KeyValuePair<string, string>> GetFiles()
        {
            var files = new List<KeyValuePair<string, string>>();
            if (IsClone)
            {
                files.Add(new KeyValuePair<string, string>("Old EEPROM", OldEepTxt));
                files.Add(new KeyValuePair<string, string>("Old flash", OldFlashTxt));
            }
            files.Add(new KeyValuePair<string, string>(IsClone ? "New EEPROM" : "EEPROM", NewEepTxt));
            files.Add(new KeyValuePair<string, string>(IsClone ? "New flash" : "Flash", NewFlashTxt));
            return files;
        }

        private bool ValidateInputs(List<KeyValuePair<string, string>> files)
        {
            if (string.IsNullOrWhiteSpace(SelectedEcu))
            {
                MessageBoxHelper.ShowWarning(Strings.PleaseSelectEcuModel, Strings.Validation);
                return false;
            }

            if (files.Any(f => !HasFile(f.Value)))
            {
                MessageBoxHelper.ShowWarning(Strings.Validation_SelectBothFiles, Strings.Validation);
                return false;
            }

            // The files are checked again here: one may have been removed since it was chosen.
            foreach (var file in files)
            {
                var validation = GetFileValidation().ValidateFile(file.Value);
                if (!validation.IsValid)
                {
                    MessageBoxHelper.ShowWarning(
                        Strings.FileValidationFailed + ":\n\n" + validation.ErrorMessage + "\n\n" + Strings.PleaseSelectDifferentFile,
                        Strings.InvalidFile);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// E.g. "Service: MD1 IMMO OFF", "Ecu: MD1CS001", then one line per file such as
        /// "EEPROM: read.bin".
        /// </summary>
        private string BuildMessage(List<KeyValuePair<string, string>> files)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Service: {_pageId}");
            sb.AppendLine($"Ecu: {SelectedEcu}");
            foreach (var file in files)
            {
                sb.AppendLine($"{file.Key}: {Path.GetFileName(file.Value)}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// async void like the other request pages, so every failure is caught here; finally
        /// clears the busy state on every path.
        /// </summary>
        private async void SendAsync()
        {
            if (_isBusy) return;
            var files = GetFiles();
            if (!ValidateInputs(files)) return;

            try
            {
                SetBusy(true, Strings.PreparingUpload);

                var token = await GetAccessTokenSafeAsync();
                if (string.IsNullOrWhiteSpace(token)) return;

                var message = BuildMessage(files);
                using (var response = await ApiClient.PostMultipartWithProgressAsync(
                    path: ApiConfig.ApiPaths.CreateEcuSupport,
                    bearerToken: token,
                    fileField: "File",
                    filePaths: files.Select(f => f.Value).ToList(),
                    formFields: form =>
                    {
                        form.Add(new StringContent(GetCurrentUserId()), "ClientId");
                        form.Add(new StringContent(_pageId ?? string.Empty), "Subject");
                        form.Add(new StringContent(message), "Message");
                        form.Add(new StringContent(_pageId ?? string.Empty), "Operations");
                    },
                    onProgress: (percent, progressMessage, bytesSent, totalBytes) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            LoadingOverlay?.UpdateProgress(percent, progressMessage);
                        });
                    },
                    cancellationToken: PageToken))
                {
                    if (await HandleSessionExpiredAsync(response))
                    {
                        NavigationService.Instance.NavigateTo(ViewKeys.SignIn);
                        return;
                    }

                    var json = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode && JsonConvert.DeserializeObject<UploadResponse>(json)?.Status == "success")
                    {
                        MessageBoxHelper.ShowInfo(Strings.FileSentSuccessfully, Strings.Success);
                        TicketListViewModel.Invalidate();
                        NavigationService.Instance.NavigateTo(ViewKeys.EcuServicesMenu);
                        return;
                    }

                    AppLogger.Log($"EcuServiceRequest: upload failed -> {(int)response.StatusCode} {json}");
                    MessageBoxHelper.ShowDialog(
                        Strings.FileNotSentSuccessfully + "\n" + SupportErrorHelper.GetResponseMessage(response, response.IsSuccessStatusCode ? null : json),
                        Strings.Error,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                ShowUiError(Strings.FileNotSentSuccessfully, ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Opens the file dialog; a file that does not exist or fails validation is refused with a
        /// warning and the path keeps its old value.
        /// </summary>
        private void Browse(Action<string> setPath)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "All Files (*.*)|*.*|Bin Files (*.bin)|*.bin"
                };
                if (dialog.ShowDialog() != true)
                    return;

                var selectedPath = dialog.FileName;
                if (string.IsNullOrEmpty(selectedPath) || !File.Exists(selectedPath))
                {
                    MessageBoxHelper.ShowWarning(Strings.SelectedFileDoesNotExistMessage, Strings.Validation);
                    return;
                }

                var validation = GetFileValidation().ValidateFile(selectedPath);
                if (!validation.IsValid)
                {
                    MessageBoxHelper.ShowWarning(
                        Strings.FileValidationFailed + ":\n\n" + validation.ErrorMessage + "\n\n" + Strings.PleaseSelectDifferentFile,
                        Strings.InvalidFile);
                    return;
                }

                setPath(selectedPath);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("EcuServiceRequest.Browse", ex);
                MessageBoxHelper.ShowDialog(
                    Strings.Error_SelectFilePrefix + Strings.GenericErrorMessage,
                    Strings.Error,
                    MessageBoxImage.Error,
                    MessageBoxButton.OK);
            }
        }

        #endregion Private Methods

        #region Navigation

        private void Back()
        {
            NavigationService.Instance.NavigateTo(IsSessionExpired ? ViewKeys.SignIn : ViewKeys.EcuServicesMenu);
        }

        #endregion Navigation
    }
}
