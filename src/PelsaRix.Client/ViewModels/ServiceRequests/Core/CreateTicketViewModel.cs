using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Infrastructure;
using PelsaRix.Client.Models;
using static PelsaRix.Client.Models.Constants;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.ViewModels;
using PelsaRix.Client.ViewModels.Support;
using PelsaRix.Shared.Models;
using PelsaRix.Shared.Services;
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

namespace PelsaRix.Client.ViewModels.ServiceRequests.Core
{
    public class CreateTicketViewModel : SupportBaseViewModel
    {
        #region Fields

        private readonly VehicleDataService _vehicleDataService;

        private string _filePath;
        private string _selectedBrand;
        private bool _isVehicleModelEnabled;
        private string _selectedVehicleModel;
        private bool _isEcuBrandEnabled;
        private string _selectedEcuBrand;
        private bool _isEcuModelEnabled;
        private string _ecuModelText;
        private string _selectedEcuModel;
        private string _otherInfos;

        #endregion Fields

        public CreateTicketViewModel(string pageId)
        {
            // If the locator has no VehicleDataService, a new one is built with a null argument,
            // so the brand cascade still has a service to call.
            _vehicleDataService = ServiceLocator.Get<VehicleDataService>() ?? new VehicleDataService(null);

            // Initialize commands
            SendCommand = CreateSessionGuardedCommand(
                execute: () => SendAsync(),
                canExecute: () => !_isBusy);
            BackCommand = new RelayCommand(Back);

            // Initialize collections
            DeactivationOperations = new ObservableCollection<CheckBoxListItem>();
            TuningOperations = new ObservableCollection<CheckBoxListItem>();
            OtherOperations = new ObservableCollection<CheckBoxListItem>();
            Brands = new ObservableCollection<string>();
            VehicleModels = new ObservableCollection<string>();
            EcuBrands = new ObservableCollection<string>();
            EcuModels = new ObservableCollection<string>();

            // The dependent pickers start disabled and are only enabled once their parent
            // selection yields at least one entry.
            IsVehicleModelEnabled = false;
            IsEcuBrandEnabled = false;
            IsEcuModelEnabled = false;

            // Load data
            LoadBrands();
            FillOperations(pageId);
        }

        #region Commands

        public ICommand SendCommand { get; }

        public ICommand BackCommand { get; }

        #endregion Commands

        #region File Selection

        public string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                OnPropertyChanged(nameof(FilePath));
            }
        }

        #endregion File Selection

        #region Car Selection

        public ObservableCollection<string> Brands { get; }

        public string SelectedBrand
        {
            get => _selectedBrand;
            set
            {
                _selectedBrand = value;
                OnPropertyChanged(nameof(SelectedBrand));
                OnBrandChanged();
            }
        }

        public ObservableCollection<string> VehicleModels { get; }

        public bool IsVehicleModelEnabled
        {
            get => _isVehicleModelEnabled;
            set
            {
                _isVehicleModelEnabled = value;
                OnPropertyChanged(nameof(IsVehicleModelEnabled));
            }
        }

        public string SelectedVehicleModel
        {
            get => _selectedVehicleModel;
            set
            {
                _selectedVehicleModel = value;
                OnPropertyChanged(nameof(SelectedVehicleModel));
                OnVehicleModelChanged();
            }
        }

        #endregion Car Selection

        #region ECU Selection

        public ObservableCollection<string> EcuBrands { get; }

        public bool IsEcuBrandEnabled
        {
            get => _isEcuBrandEnabled;
            set
            {
                _isEcuBrandEnabled = value;
                OnPropertyChanged(nameof(IsEcuBrandEnabled));
            }
        }

        public string SelectedEcuBrand
        {
            get => _selectedEcuBrand;
            set
            {
                _selectedEcuBrand = value;
                OnPropertyChanged(nameof(SelectedEcuBrand));
                OnEcuBrandChanged();
            }
        }

        public ObservableCollection<string> EcuModels { get; }

        public bool IsEcuModelEnabled
        {
            get => _isEcuModelEnabled;
            set
            {
                _isEcuModelEnabled = value;
                OnPropertyChanged(nameof(IsEcuModelEnabled));
            }
        }

        /// <summary>
        /// Text entered for the ECU model.
        /// </summary>
        public string EcuModelText
        {
            get => _ecuModelText;
            set
            {
                _ecuModelText = value;
                OnPropertyChanged(nameof(EcuModelText));
            }
        }

        /// <summary>
        /// The selected item from the dropdown list (pre-populated).
        /// </summary>
        public string SelectedEcuModel
        {
            get => _selectedEcuModel;
            set
            {
                _selectedEcuModel = value;
                OnPropertyChanged(nameof(SelectedEcuModel));
            }
        }

        #endregion ECU Selection

        #region Notes

        public string OtherInfos
        {
            get => _otherInfos;
            set
            {
                _otherInfos = value;
                OnPropertyChanged(nameof(OtherInfos));
            }
        }

        #endregion Notes

        #region Solution collections

        public ObservableCollection<CheckBoxListItem> DeactivationOperations { get; }

        public ObservableCollection<CheckBoxListItem> TuningOperations { get; }

        public ObservableCollection<CheckBoxListItem> OtherOperations { get; }

        #endregion Solution collections

        #region Private Methods

        private void LoadBrands()
        {
            var brands = _vehicleDataService.GetBrands();
            foreach (var brand in brands)
            {
                Brands.Add(brand);
            }
        }

        private void FillOperations(string pageId)
        {
            DeactivationOperations.Clear();
            TuningOperations.Clear();
            OtherOperations.Clear();

            // Only the new-ticket page gets operations. For any other pageId all three lists stay
            // empty, and sending always fails the solutions check.
            if (pageId == MenuEcu.NewTicket)
            {
                foreach (var item in new[] { "EGR OFF", "DPF OFF", "ADBLUE OFF", "LAMBDA/O2 OFF", "START STOP OFF", "MAF OFF", "EVAP Removal", "Exhaust Flap Removal", "Flaps/Swirl Removal", "GPF/OPF Removal", "LAMBDA/O2 Removal" })
                    DeactivationOperations.Add(new CheckBoxListItem(false, item));

                foreach (var item in new[] { "STAGE 1", "CRACKLE MAP", "Launch Control", "Popcorn", "VMAX OFF" })
                    TuningOperations.Add(new CheckBoxListItem(false, item));

                // Two entries contain a line break. It is kept in the text sent as an operation
                // and in the message, where that solution spans two lines.
                foreach (var item in new[] { "ETHANOL E85", "IMMO OFF", "VIRGIN IMMO", "DTC OFF", "HOT START", "COLD START", "READINESS\nCALIBRATION", "MIELIGE\nVERIFICATION" })
                    OtherOperations.Add(new CheckBoxListItem(false, item));
            }
        }

        /// <summary>
        /// Nulling SelectedVehicleModel and SelectedEcuBrand re-enters their setters, which run
        /// OnVehicleModelChanged and OnEcuBrandChanged. Those clear the lower lists again and
        /// disable them because the upper selection is now null. The setters do not compare old and
        /// new values, so re-selecting the same brand still resets everything below it.
        /// </summary>
        private void OnBrandChanged()
        {
            // Clear dependent selections
            VehicleModels.Clear();
            SelectedVehicleModel = null;
            EcuBrands.Clear();
            SelectedEcuBrand = null;
            EcuModels.Clear();
            SelectedEcuModel = null;
            EcuModelText = null;

            // Load models for selected brand
            if (!string.IsNullOrWhiteSpace(SelectedBrand))
            {
                var models = _vehicleDataService.GetModelsForBrand(SelectedBrand);
                foreach (var model in models)
                {
                    VehicleModels.Add(model);
                }
                // Enabled only when the brand has at least one model. An empty result leaves the
                // model picker disabled.
                IsVehicleModelEnabled = models.Any();
            }
            else
            {
                IsVehicleModelEnabled = false;
            }

            // Disable dependent fields
            IsEcuBrandEnabled = false;
            IsEcuModelEnabled = false;
        }

        private void OnVehicleModelChanged()
        {
            // Clear dependent selections
            EcuBrands.Clear();
            SelectedEcuBrand = null;
            EcuModels.Clear();
            SelectedEcuModel = null;
            EcuModelText = null;

            // Load ECU makers for selected brand and model
            if (!string.IsNullOrWhiteSpace(SelectedBrand) && !string.IsNullOrWhiteSpace(SelectedVehicleModel))
            {
                var ecuMakers = _vehicleDataService.GetEcuMakersForModel(SelectedBrand, SelectedVehicleModel);
                foreach (var maker in ecuMakers)
                {
                    EcuBrands.Add(maker);
                }
                // Enabled only when at least one ECU maker exists for this brand and model.
                IsEcuBrandEnabled = ecuMakers.Any();
            }
            else
            {
                IsEcuBrandEnabled = false;
            }

            // Disable dependent fields
            IsEcuModelEnabled = false;
        }

        private void OnEcuBrandChanged()
        {
            // Clear dependent selections
            EcuModels.Clear();
            SelectedEcuModel = null;
            EcuModelText = null;

            // Load ECU models for selected brand, model, and ECU maker
            if (!string.IsNullOrWhiteSpace(SelectedBrand) &&
                !string.IsNullOrWhiteSpace(SelectedVehicleModel) &&
                !string.IsNullOrWhiteSpace(SelectedEcuBrand))
            {
                var ecuModels = _vehicleDataService.GetEcuModelsForMaker(SelectedBrand, SelectedVehicleModel, SelectedEcuBrand);
                foreach (var model in ecuModels)
                {
                    EcuModels.Add(model);
                }
                // Enabled only when at least one ECU model exists for this brand, model and maker.
                IsEcuModelEnabled = ecuModels.Any();
            }
            else
            {
                IsEcuModelEnabled = false;
            }
        }

        /// <summary>
        /// Order of the result is deactivation, then tuning, then other, each in list order. This
        /// is also the order in the message and the form parts.
        /// </summary>
        private List<string> GetSelectedSolutions()
        {
            var selected = new List<string>();
            selected.AddRange(DeactivationOperations.Where(c => c.Checked).Select(c => c.Text));
            selected.AddRange(TuningOperations.Where(c => c.Checked).Select(c => c.Text));
            selected.AddRange(OtherOperations.Where(c => c.Checked).Select(c => c.Text));
            return selected.ToList();
        }

        private bool ValidateInputs()
        {
            // The file must exist at validation time. It is read again during upload, so a file
            // removed in between surfaces through the catch block.
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
            {
                MessageBoxHelper.ShowWarning(PelsaRix.Client.Resources.Strings.Strings.ValidationSelectValidFile, PelsaRix.Client.Resources.Strings.Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedBrand))
            {
                MessageBoxHelper.ShowWarning(PelsaRix.Client.Resources.Strings.Strings.PleaseSelectCarBrand, PelsaRix.Client.Resources.Strings.Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedVehicleModel))
            {
                MessageBoxHelper.ShowWarning(PelsaRix.Client.Resources.Strings.Strings.PleaseSelectCarModel, PelsaRix.Client.Resources.Strings.Strings.Validation);
                return false;
            }

            if (string.IsNullOrWhiteSpace(SelectedEcuBrand))
            {
                MessageBoxHelper.ShowWarning(PelsaRix.Client.Resources.Strings.Strings.PleaseSelectEcuBrand, PelsaRix.Client.Resources.Strings.Strings.Validation);
                return false;
            }

            // The ECU model is read from the free text EcuModelText, not from SelectedEcuModel.
            // The message body uses the same text.
            if (string.IsNullOrWhiteSpace(EcuModelText))
            {
                MessageBoxHelper.ShowWarning(PelsaRix.Client.Resources.Strings.Strings.PleaseSelectEcuModel, PelsaRix.Client.Resources.Strings.Strings.Validation);
                return false;
            }

            if (!GetSelectedSolutions().Any())
            {
                MessageBoxHelper.ShowWarning(PelsaRix.Client.Resources.Strings.Strings.PleaseSelectSolutions, PelsaRix.Client.Resources.Strings.Strings.Validation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Produces e.g. "Brand: X", "Model: Y", "Ecu: &lt;maker&gt;", "Ecu: &lt;model&gt;",
        /// "Solutions:", then one line per solution, then the notes. Both ECU lines use the same
        /// label, so the maker line comes first. A null OtherInfos adds only an empty line.
        /// </summary>
        private string BuildFileInfo(List<string> solutions)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Brand: {SelectedBrand}");
            sb.AppendLine($"Model: {SelectedVehicleModel}");
            sb.AppendLine($"Ecu: {SelectedEcuBrand}");
            sb.AppendLine($"Ecu: {EcuModelText}");
            sb.AppendLine("Solutions:");
            foreach (var solution in solutions)
            {
                sb.AppendLine(solution);
            }
            sb.AppendLine(OtherInfos);
            return sb.ToString();
        }

        /// <summary>
        /// async void, so nothing awaits this method; every failure has to be caught here or it
        /// escapes to the dispatcher. The _isBusy check repeats the command's canExecute so a
        /// second invocation while a send is running returns at once.
        /// </summary>
        private async void SendAsync()
        {
            if (_isBusy) return;
            // Validation runs before SetBusy, so a warning is shown without the loading overlay
            // and the busy flag is never raised for rejected input.
            if (!ValidateInputs()) return;

            try
            {
                SetBusy(true, Shared.Resources.Strings.Strings.Loading);

                var token = await GetAccessTokenSafeAsync();
                // Returning here still passes through finally, so the busy state is cleared when
                // no token is obtained.
                if (string.IsNullOrWhiteSpace(token)) return;

                var solutions = GetSelectedSolutions();
                var fileInfoText = BuildFileInfo(solutions);
                // Subject is the bare file name, e.g. "C:\maps\car.bin" gives "car".
                var subject = $"{Path.GetFileNameWithoutExtension(FilePath)}";

                using var response = await ApiClient.PostMultipartWithProgressAsync(
                    path: ApiConfig.ApiPaths.CreateEcuSupport,
                    bearerToken: token,
                    fileField: "File",
                    filePath: FilePath,
                    formFields: form =>
                    {
                        form.Add(new StringContent(GetCurrentUserId()), "ClientId");
                        form.Add(new StringContent(subject), "Subject");
                        form.Add(new StringContent(fileInfoText), "Message");
                        // Each solution is added under the same "Operations" field name, one part
                        // per item, so zero selections would send no such part. ValidateInputs
                        // already requires at least one.
                        foreach (var solution in solutions)
                            form.Add(new StringContent(solution), "Operations");
                    },
                    onProgress: (percent, message, bytesSent, totalBytes) =>
                    {
                        // Back on UI thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            LoadingOverlay?.UpdateProgress(percent, message);
                        });
                    }
                );

                // Checked before the status code so that an expired session goes to sign-in
                // instead of showing the generic create error.
                if (await HandleSessionExpiredAsync(response))
                {
                    PelsaRix.Client.Services.NavigationService.Instance.NavigateTo(ViewKeys.SignIn);
                    return;
                }

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<UploadResponse>(json);
                    // Acceptance needs both a success status code and a body whose Status is
                    // exactly "success". A body of "null" or one without Status counts as failure.
                    if (result?.Status == "success")
                    {
                        MessageBoxHelper.ShowInfo(Shared.Resources.Strings.Strings.TicketSuccess);
                        TicketListViewModel.Invalidate();
                        PelsaRix.Client.Services.NavigationService.Instance.NavigateTo(ViewKeys.EcuServicesMenu);
                    }
                    else
                    {
                        MessageBoxHelper.ErrorShow(PelsaRix.Client.Resources.Strings.Strings.CreateError);
                    }
                }
                else
                {
                    MessageBoxHelper.ErrorShow(PelsaRix.Client.Resources.Strings.Strings.CreateError);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the token request, upload or JSON parsing ends here. finally
                // then clears the busy state.
                ShowUiError(PelsaRix.Client.Resources.Strings.Strings.CreateError, ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        #endregion Private Methods

        #region Navigation

        private void Back()
        {
            // An expired session sends the user to sign-in instead of back to the ECU services
            // menu.
            NavigationService.Instance.NavigateTo(IsSessionExpired ? ViewKeys.SignIn : ViewKeys.EcuServicesMenu);
        }

        #endregion Navigation
    }
}
