using System;
using System.Collections.Generic;

namespace PelsaRix.Client.Models
{
    /// <summary>
    /// FileCount is set separately from Files, which starts null, so nothing keeps the two in step.
    /// </summary>
    public class FolderIndex
    {
        /// <summary>
        /// Folder path of the index
        /// </summary>
        public string? FolderPath { get; set; }

        /// <summary>
        /// Number of files that were indexed
        /// </summary>
        public int FileCount { get; set; }

        /// <summary>
        /// Timestamp when the index was created
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// List of indexed files
        /// </summary>
        public List<IndexedFile> Files { get; set; }
    }
}
