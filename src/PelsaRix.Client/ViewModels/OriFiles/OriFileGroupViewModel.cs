/*
 * Turns one search result group into a bindable row by copying its ECU, part, software and vehicle
 * fields and building one OriFileItemViewModel per file. Each file receives the API client, the
 * group's part and software numbers, and the parent's download command factory and session-expiry
 * callback, so its downloads run under the parent's control.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.AppHelper;
using PelsaRix.Client.Models;
using PelsaRix.Client.Services;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.OriFiles.DTO;

namespace PelsaRix.Client.ViewModels.OriFiles
{
    public class OriFileGroupViewModel
    {
        public OriFileGroupViewModel(
            OriFileGroupResult group,
            IOriFilesApiClient apiClient,
            Func<Func<DownloadContext, Task>, ICommand> createDownloadCommand,
            Func<Exception, bool> tryMarkSessionExpired)
        {
            // All four arguments are required; a null Files list only yields an empty collection.
            if (group == null) throw new ArgumentNullException(nameof(group));
            if (apiClient == null) throw new ArgumentNullException(nameof(apiClient));
            if (createDownloadCommand == null) throw new ArgumentNullException(nameof(createDownloadCommand));
            if (tryMarkSessionExpired == null) throw new ArgumentNullException(nameof(tryMarkSessionExpired));

            EcuProducer = group.EcuProducer;
            EcuBuild = group.EcuBuild;
            PartNumber = group.PartNumber;
            SoftwareNumber = group.SoftwareNumber;
            VehicleProducer = group.VehicleProducer;

            Files = new ObservableCollection<OriFileItemViewModel>();
            if (group.Files != null)
            {
                foreach (var file in group.Files)
                {
                    Files.Add(new OriFileItemViewModel(file, apiClient, PartNumber, SoftwareNumber, createDownloadCommand, tryMarkSessionExpired));
                }
            }
        }

        public string EcuProducer { get; }

        public string EcuBuild { get; }

        public string PartNumber { get; }

        public string SoftwareNumber { get; }

        public string VehicleProducer { get; }

        public ObservableCollection<OriFileItemViewModel> Files { get; }

        /// <summary>
        /// Example: producer "A" with build "B" shows "A B". A blank producer shows only the build,
        /// or "—" when the build is null too.
        /// </summary>
        public string EcuDisplay => string.IsNullOrWhiteSpace(EcuProducer)
            ? EcuBuild ?? "—"
            : $"{EcuProducer} {EcuBuild}";
    }
}
