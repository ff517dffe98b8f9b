/*
 * Defines a search request for original ECU files and the result item the UI shows. The request
 * carries optional filters and paging that starts at page 1 with 50 items per page. Each result
 * works out its display text and whether the current plan tier unlocks it.
 */
using PelsaRix.Shared.Domain.OriFiles.Enums;
using PelsaRix.Shared.Domain.Subscriptions;
using System;
using PelsaRix.Client.State;

namespace PelsaRix.Client.Models
{
    public class OriFileSearchRequest
    {
        public string? Query { get; set; }
        public string? PartNumber { get; set; }
        public string? SoftwareNumber { get; set; }
        public string? Brand { get; set; }
        public string? CarModels { get; set; }
        public int? CategoryId { get; set; }
        public bool OnlyVagFrfSgo { get; set; } = false;
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }

    public class OriSearchResultItem
    {
        public int FileId { get; set; }
        public string? PartNumber { get; set; }
        public string OriginalFileName { get; set; }
        public string? SoftwareNumber { get; set; }
        public string? SwUpgrade { get; set; }
        public string? Brand { get; set; }
        public string? FileExtension { get; set; }
        public string? EcuBuild { get; set; }
        public string? VehicleProducer { get; set; }
        public string? CompatibleBrands { get; set; }
        public string? FileType { get; set; }
        public DateTime UploadDate { get; set; }
        public AccessLevel AccessLevel { get; set; }

        // UI Helpers
        public bool IsLocked
        {
            get
            {
                // With no current subscription, the user counts as the Free tier.
                var currentTier = SessionState.CurrentSubscription?.EffectivePlanTier ?? PlanTier.Free;

                if (AccessLevel == AccessLevel.Public) return false;
                
                // This relies on the ordering of PlanTier values: a tier at or above the required
                // one unlocks the file.
                if (AccessLevel == AccessLevel.Subscription && currentTier >= PlanTier.Subscription) return false;
                if (AccessLevel == AccessLevel.Premium && currentTier >= PlanTier.Premium) return false;
                
                // Any other access level, or a tier below the one required, stays locked.
                return true; // Locked
            }
        }

        /// <summary>
        /// Public files show no label; other files show the enum name.
        /// </summary>
        public string AccessLevelText => AccessLevel == AccessLevel.Public ? string.Empty : AccessLevel.ToString();

        /// <summary>
        /// The extension is appended as is, so "ecu" with ".bin" gives "ecu.bin"; a null name shows
        /// a placeholder instead.
        /// </summary>
        public string FullFileName => OriginalFileName == null ? "(Unknown File)" : (string.IsNullOrEmpty(FileExtension) ? OriginalFileName : OriginalFileName + FileExtension);
        
        public string UploadDateText => UploadDate.ToString("yyyy-MM-dd");
    }
}
