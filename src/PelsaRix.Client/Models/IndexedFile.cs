using System;
using System.Collections.Generic;

namespace PelsaRix.Client.Models
{
    /// <summary>
    /// One file in a folder index. ExtractedStrings has no initializer, so it is null until
    /// assigned.
    /// </summary>
    public class IndexedFile
    {
        public string? FilePath { get; set; }

        /// <summary>
        /// Stores the last write time of the file.
        /// </summary>
        public DateTime LastWriteTimeUtc { get; set; }

        /// <summary>
        /// Size of the file in bytes.
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// List of extracted strings
        /// </summary>
        public List<string> ExtractedStrings { get; set; }
    }
}
