using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelsaRix.Client.Shared.Services
{
    /// <summary>
    /// Validates files before upload to ensure they meet security and size requirements.
    /// </summary>
    public class FileValidationService
    {
        // Maximum file size: 20 MB
        private const long MaxFileSizeBytes = 20 * 1024 * 1024;

        // Minimum file size: 1 byte (not empty)
        private const long MinFileSizeBytes = 1;

        // Allowed file extensions
        private static readonly HashSet<string> AllowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // ECU/Binary files
            ".bin", ".hex", ".epr", ".ori", ".mod", ".bak",
            // Archives
            ".zip", ".rar", ".7z",
            // Essential documents/images
            ".txt", ".pdf", ".jpg", ".jpeg", ".png",
            // Generic binary
            ".dat", ".raw"
        };

        // Dangerous file extensions that should never be uploaded
        private static readonly HashSet<string> DangerousExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Executables
            ".exe", ".dll", ".com", ".scr", ".pif",
            // Installers
            ".msi", ".msp", ".gadget",
            // Scripts
            ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".ws", ".wsf", ".wsc", ".wsh",
            // Shell scripts
            ".sh", ".bash", ".csh", ".ksh", ".zsh",
            // Macro-enabled documents
            ".docm", ".xlsm", ".pptm", ".dotm", ".xltm", ".potm", ".xlam", ".ppam",
            // System files
            ".hta", ".cpl", ".jar", ".reg", ".inf", ".scf", ".lnk", ".url", ".application", ".appref-ms", ".msc"
        };

        /// <summary>
        /// Validates a file for upload.
        /// Checks: file exists, size limits, extension validation, filename safety.
        /// </summary>
        /// <param name="filePath">Full path to the file to validate.</param>
        /// <returns>Validation result with IsValid flag and error details if invalid.</returns>
        public FileValidationResult ValidateFile(string filePath)
        {
            // 1. Check if file path is null or empty
            if (string.IsNullOrWhiteSpace(filePath))
            {
                // Whitespace-only paths fail here too, so they get this message rather than "File
                // not found."
                return FileValidationResult.Fail("No file selected.");
            }

            // 2. Check if file exists
            if (!File.Exists(filePath))
            {
                // File.Exists is false for directories and for paths the process cannot read, so
                // both end up here.
                return FileValidationResult.Fail("File not found.");
            }

            // 3. Get file info
            var fileInfo = new FileInfo(filePath);
            
            // 4. Check for empty file (0 bytes)
            if (fileInfo.Length == 0)
            {
                // A zero-byte file stops here, so with a minimum of 1 byte the next check only
                // applies if that minimum is raised.
                return FileValidationResult.Fail("File is empty (0 bytes).");
            }

            // 5. Check minimum size
            if (fileInfo.Length < MinFileSizeBytes)
            {
                return FileValidationResult.Fail($"File is too small. Minimum size: {MinFileSizeBytes} bytes.");
            }

            // 6. Check maximum size
            if (fileInfo.Length > MaxFileSizeBytes)
            {
                // The limit is 20,971,520 bytes and the test is strictly greater, so a file of
                // exactly 20 MB passes. A 25,690,112-byte file is reported as 24.5 MB.
                var maxSizeMB = MaxFileSizeBytes / (1024.0 * 1024.0);
                var actualSizeMB = Math.Round(fileInfo.Length / (1024.0 * 1024.0), 2);
                return FileValidationResult.Fail(
                    $"File is too large ({actualSizeMB} MB).\n" +
                    $"Maximum allowed: {maxSizeMB} MB.\n" +
                    $"Please compress or reduce the file size.");
            }

            // 7. Get extension
            var extension = fileInfo.Extension;
            
            // 8. Check for dangerous extensions
            if (DangerousExtensions.Contains(extension))
            {
                // The dangerous list is checked first so those types get the security message
                // instead of "not supported".
                return FileValidationResult.Fail(
                    $"File type '{extension}' is not allowed for security reasons.\n\n" +
                    $"Allowed file types:\n" +
                    GetAllowedExtensionsDisplay());
            }

            // 9. If extension present, check if it's allowed
            if (!string.IsNullOrWhiteSpace(extension) && !AllowedExtensions.Contains(extension))
            {
                // Names without an extension skip this allow-list. Matching ignores case, and only
                // the last dot segment counts, so "a.exe.bin" is treated as ".bin".
                return FileValidationResult.Fail(
                    $"File type '{extension}' is not supported.\n\n" +
                    $"Allowed file types:\n" +
                    GetAllowedExtensionsDisplay());
            }

            // 10. Check filename for path traversal attempts
            var fileName = fileInfo.Name;
            // This checks only the final name component. The ".." test also rejects ordinary names
            // such as "stage1..bin".
            if (ContainsSuspiciousCharacters(fileName))
            {
                return FileValidationResult.Fail(
                    $"Filename contains invalid characters.\n" +
                    $"Please rename the file and try again.");
            }

            return FileValidationResult.Success();
        }

        /// <summary>
        /// Gets a formatted display string of allowed extensions grouped by category.
        /// </summary>
        private string GetAllowedExtensionsDisplay()
        {
            // This list is separate from AllowedExtensions, so both must be edited together to
            // keep the message accurate.
            var grouped = new[]
            {
                new { Category = "ECU/Binary Files", Extensions = new[] { ".bin", ".hex", ".epr", ".ori", ".mod", ".bak", ".dat", ".raw" } },
                new { Category = "Archives", Extensions = new[] { ".zip", ".rar", ".7z" } },
                new { Category = "Documents/Images", Extensions = new[] { ".txt", ".pdf", ".jpg", ".jpeg", ".png" } }
            };

            // Produces one line per category, for example "  • Archives: .zip, .rar, .7z".
            return string.Join("\n", grouped.Select(g => $"  • {g.Category}: {string.Join(", ", g.Extensions)}"));
        }

        /// <summary>
        /// Checks if filename contains suspicious characters that might indicate path traversal.
        /// </summary>
        private bool ContainsSuspiciousCharacters(string fileName)
        {
            // An empty name counts as suspicious, so validation fails.
            if (string.IsNullOrEmpty(fileName))
                return true;

            // Prevent path traversal and other injection attacks
            if (fileName.Contains("..") || 
                fileName.Contains("/") || 
                fileName.Contains("\\"))
            {
                return true;
            }

            // Check for control characters
            if (fileName.Any(c => c < 32))
            {
                // Rejects code points 0 through 31.
                return true;
            }

            // Check for other problematic characters
            var problematicChars = new[] { "<", ">", ":", "\"", "|", "?", "*" };
            // These are the characters Windows does not allow in file names.
            if (problematicChars.Any(p => fileName.Contains(p)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the maximum file size limit in megabytes.
        /// </summary>
        public static double GetMaxFileSizeMB()
        {
            // Returns 20.0 for the current limit.
            return MaxFileSizeBytes / (1024.0 * 1024.0);
        }

        /// <summary>
        /// Gets a list of all allowed extensions.
        /// </summary>
        public static IReadOnlyCollection<string> GetAllowedExtensions()
        {
            // Returns a new list, so callers cannot change the set. Its order follows the HashSet,
            // not the declaration order.
            return AllowedExtensions.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Represents the result of a file validation check.
    /// </summary>
    public class FileValidationResult
    {
        /// <summary>
        /// True if validation passed, false if validation failed.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Error message describing why validation failed (null if valid).
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The private constructor forces callers to use Success or Fail, so ErrorMessage is null
        /// whenever IsValid is true.
        /// </summary>
        private FileValidationResult() { }

        /// <summary>
        /// Creates a valid result.
        /// </summary>
        public static FileValidationResult Success() => new FileValidationResult { IsValid = true };

        /// <summary>
        /// Creates an invalid result with error message.
        /// </summary>
        public static FileValidationResult Fail(string errorMessage) => 
            new FileValidationResult { IsValid = false, ErrorMessage = errorMessage };
    }
}
