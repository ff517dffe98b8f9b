/*
 * Keeps local JSON data files and an extracted help folder under the user's roaming
 * application-data folder in step with a remote API. SyncAllAsync runs four JSON modules and then
 * help, one after another, and each goes through the same steps. If there is no local copy, it
 * downloads one. Otherwise it compares the local metadata.version with the remote version and
 * downloads again only when they differ. Each sync method catches and logs its own exceptions, so
 * a failing module does not stop the ones after it. The paths match those seeded by
 * SeedDataManager, so seeded files count as local copies.
 */
using PelsaRix.Shared.Constants;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace PelsaRix.Client.Helper
{
    public static class DataSyncManager
    {
        /// <summary>
        /// Root cache folder, for example %APPDATA%\Pelsarix on Windows; SeedDataManager builds the
        /// same path, so both must change together.
        /// </summary>
        private static readonly string CacheFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Pelsarix");

        /// <summary>
        /// Help has its own subfolder because DownloadHelpZipAsync deletes and recreates that
        /// folder as a whole.
        /// </summary>
        private static readonly string HelpCacheFolder = Path.Combine(CacheFolder, "Help");

        // Modules are synced one after another.
        public static async Task SyncAllAsync()
        {
            // Each call is awaited before the next starts, so modules download one at a time in
            // this order; the file names must match SeedDataManager's seed list for seeded copies
            // to be found.
            await SyncJsonModuleAsync(
                "DTC",
                Path.Combine(CacheFolder, "DtcList.json"),
                ConstantsComon.Api.DtcVersionUrl,
                ConstantsComon.Api.DtcDownloadUrl);

            await SyncJsonModuleAsync(
                "EcuInfos",
                Path.Combine(CacheFolder, "EcuListInfos.json"),
                ConstantsComon.Api.EcuInfosVersionUrl,
                ConstantsComon.Api.EcuInfosDownloadUrl);

            await SyncJsonModuleAsync(
                "EcuCloning",
                Path.Combine(CacheFolder, "EcuCloneList.json"),
                ConstantsComon.Api.EcuCloningVersionUrl,
                ConstantsComon.Api.EcuCloningDownloadUrl);

            await SyncJsonModuleAsync(
                "Vehicles",
                Path.Combine(CacheFolder, "vehicles-list.json"),
                ConstantsComon.Api.VehiclesVersionUrl,
                ConstantsComon.Api.VehiclesDownloadUrl);

            await SyncHelpAsync();

            AppLogger.Log("SyncAllAsync completed.");
        }

        // Follows the help pattern: GetLocalVersion → GetRemoteVersionAsync → download.
        // Local file and remote are both handled gracefully when either is missing.
        private static async Task SyncJsonModuleAsync(
            string moduleName,
            string localFilePath,
            string versionUrl,
            string downloadUrl)
        {
            try
            {
                bool localExists = File.Exists(localFilePath);
                AppLogger.Log($"[{moduleName}] Local exists: {localExists} Path: {localFilePath}");

                // Without a local file there is nothing to compare, so the version URL is not
                // called at all and the data is fetched directly.
                if (!localExists)
                {
                    AppLogger.Log($"[{moduleName}] No local cache. Downloading...");
                    bool ok = await DownloadJsonAsync(localFilePath, downloadUrl);
                    AppLogger.Log($"[{moduleName}] Download result: {(ok ? "OK" : "FAILED")}");
                    return;
                }

                // Null when the file has no metadata.version or cannot be parsed, which then
                // counts as a mismatch below whenever the server answers.
                string localVersion = GetLocalVersion(localFilePath);
                AppLogger.Log($"[{moduleName}] Local version: {localVersion ?? "null"}");

                string remoteVersion = await GetRemoteVersionAsync(versionUrl);
                AppLogger.Log($"[{moduleName}] Remote version: {remoteVersion ?? "null/unreachable"}");

                // A null remote version means unreachable or unparsable, and the local copy is
                // kept; e.g. local 3 and remote 4 downloads again, local 4 and remote null logs up
                // to date. Any difference triggers a download, not only a higher remote number.
                if (remoteVersion != null && remoteVersion != localVersion)
                {
                    AppLogger.Log($"[{moduleName}] Version mismatch. Re-downloading...");
                    bool ok = await DownloadJsonAsync(localFilePath, downloadUrl);
                    AppLogger.Log($"[{moduleName}] Download result: {(ok ? "OK" : "FAILED")}");
                }
                else
                {
                    AppLogger.Log($"[{moduleName}] Up to date.");
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed so SyncAllAsync continues with the next module.
                AppLogger.LogError($"Sync_{moduleName}", ex);
            }
        }
        // ── Help: ZIP-based version sync ────────────────────────────────────────

        /// <summary>
        /// Help sync:
        ///   1. Check local extracted folder exists
        ///   2. Read local metadata.version from help.json
        ///   3. Fetch remote metadata.version from the provider API
        ///   4. If different (or local missing) → download fresh ZIP and extract
        /// </summary>
        private static async Task SyncHelpAsync()
        {
            try
            {
                string helpJson = Path.Combine(HelpCacheFolder, "help.json");
                // Both the folder and help.json are required; a folder without help.json is
                // treated as missing and triggers a full ZIP download.
                bool localExists = Directory.Exists(HelpCacheFolder) && File.Exists(helpJson);
                AppLogger.Log($"[Help] Local exists: {localExists}");

                if (!localExists)
                {
                    AppLogger.Log("[Help] No local cache. Downloading ZIP...");
                    bool ok = await DownloadHelpZipAsync();
                    AppLogger.Log($"[Help] Download result: {(ok ? "OK" : "FAILED")}");
                    return;
                }

                // The version comes from the extracted help.json, so the ZIP must contain a
                // help.json entry for later comparisons to find a local version.
                string localVersion = GetLocalVersion(helpJson);
                AppLogger.Log($"[Help] Local version: {localVersion ?? "null"}");

                string remoteVersion = await GetRemoteVersionAsync(ConstantsComon.Api.HelpVersionUrl);
                AppLogger.Log($"[Help] Remote version: {remoteVersion ?? "null/unreachable"}");

                // Same rule as the JSON modules: an unreachable or unparsable remote version keeps
                // the current help folder.
                if (remoteVersion != null && remoteVersion != localVersion)
                {
                    AppLogger.Log("[Help] Version mismatch. Re-downloading ZIP...");
                    bool ok = await DownloadHelpZipAsync();
                    AppLogger.Log($"[Help] Download result: {(ok ? "OK" : "FAILED")}");
                }
                else
                {
                    AppLogger.Log("[Help] Up to date.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Sync_Help", ex);
            }
        }

        private static string GetLocalVersion(string filePath)
        {
            try
            {
                var root = JObject.Parse(File.ReadAllText(filePath));
                // Local files carry the version nested under metadata; a file missing either key
                // yields null rather than an exception.
                return root["metadata"]?["version"]?.ToString();
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"GetLocalVersion({filePath})", ex);
                return null;
            }
        }

        private static async Task<string> GetRemoteVersionAsync(string versionUrl)
        {
            try
            {
                var responseJson = await ApiService.GetVersionStringAsync(versionUrl);
                if (responseJson == null) return null;
                // The version endpoint carries the version at the top level, unlike the local
                // files; a null response or missing key gives null, which callers treat as
                // unreachable.
                return JObject.Parse(responseJson)["version"]?.ToString();
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"GetRemoteVersion({versionUrl})", ex);
                return null;
            }
        }

        private static async Task<bool> DownloadJsonAsync(string localFilePath, string downloadUrl)
        {
            try
            {
                var content = await ApiService.GetStringAsync(downloadUrl);
                // On a null response the existing file is left untouched and false is returned.
                if (content == null) return false;
                // Creates the cache folder if needed; WriteAllText then replaces any previous
                // file.
                Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
                File.WriteAllText(localFilePath, content, Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"DownloadJson({downloadUrl})", ex);
                return false;
            }
        }

        private static async Task<bool> DownloadHelpZipAsync()
        {
            try
            {
                var zipBytes = await ApiService.GetByteArrayAsync(ConstantsComon.Api.HelpDownloadUrl);
                // The bytes are fetched before anything is deleted, so a failed download leaves
                // the current help folder in place.
                if (zipBytes == null) return false;

                // Clean existing extracted folder
                if (Directory.Exists(HelpCacheFolder))
                    Directory.Delete(HelpCacheFolder, recursive: true);

                // The old folder was removed just above, so files absent from the new ZIP do not
                // linger; if extraction throws after this, the folder holds only what was written
                // so far.
                Directory.CreateDirectory(HelpCacheFolder);

                // Extract ZIP entries directly into HelpCacheFolder
                using (var memoryStream = new MemoryStream(zipBytes))
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (string.IsNullOrEmpty(entry.Name)) continue; // skip directory entries
                        // Only the entry's file name is used, so entries inside ZIP subfolders
                        // land flat in the help folder, and a later entry with the same name
                        // overwrites an earlier one through File.Create.
                        string destPath = Path.Combine(HelpCacheFolder, entry.Name);
                        using (var src = entry.Open())
                        using (var dst = File.Create(destPath))
                            src.CopyTo(dst);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including bytes that are not a valid ZIP, is logged and reported to
                // the caller as false.
                AppLogger.LogError("DownloadHelpZip", ex);
                return false;
            }
        }
    }
}
