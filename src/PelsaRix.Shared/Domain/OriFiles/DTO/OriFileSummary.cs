using System;
using PelsaRix.Shared.Domain.OriFiles.Enums;

namespace PelsaRix.Shared.Domain.OriFiles.DTO
{
    /// <summary>
    /// One file of a search result group.
    /// </summary>
    public class OriFileSummary
    {
        public int Id { get; set; }
        public string OriginalFileName { get; set; }
        public string FileExtension { get; set; }
        public string CompatibleBrands { get; set; }
        public FileType FileType { get; set; }
        public DateTime UploadDate { get; set; }
        public AccessLevel AccessLevel { get; set; }
    }
}
