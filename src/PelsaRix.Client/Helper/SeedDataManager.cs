/*
 * Copies data files embedded in the client assembly into the same roaming cache folder
 * DataSyncManager uses, so the app has usable data before any sync succeeds. It writes only files
 * that do not exist yet, so anything downloaded later is never overwritten here. It seeds the four
 * JSON files first and the help files second. Because the seeded help includes help.json, a later
 * sync sees a local copy and compares versions instead of downloading at once.
 */
using System;
using System.IO;
using System.Reflection;

namespace PelsaRix.Client.Helper
{
    internal static class SeedDataManager
    {
        private static readonly string CacheFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Pelsarix");

        /// <summary>
        /// Names must match both the embedded resource names under SeedData and the file names
        /// DataSyncManager writes; a name with no matching resource is skipped.
        /// </summary>
        private static readonly string[] SeedFiles = new[]
        {
            "DtcList.json",
            "EcuCloneList.json",
            "EcuListInfos.json",
            "vehicles-list.json"
        };

        private static readonly string HelpCacheFolder = Path.Combine(CacheFolder, "Help");

        public static void EnsureSeedData()
        {
            try
            {
                if (!Directory.Exists(CacheFolder))
                    Directory.CreateDirectory(CacheFolder);

                var assembly = Assembly.GetExecutingAssembly();

                foreach (var fileName in SeedFiles)
                {
                    var destPath = Path.Combine(CacheFolder, fileName);

                    // An existing file, whether seeded or downloaded, is kept as is; seeding never
                    // replaces data.
                    if (File.Exists(destPath))
                        continue;

                    var resourceName = $"PelsaRix.Client.SeedData.{fileName}";

                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        // A missing resource gives a null stream and is skipped without creating
                        // an empty file.
                        if (stream == null)
                            continue;

                        using (var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                }

                // Seed help files
                if (!Directory.Exists(HelpCacheFolder))
                    Directory.CreateDirectory(HelpCacheFolder);

                // Help resources are found by scanning every resource name for the help prefix
                // rather than using a fixed list, so added .md files need no code change.
                foreach (var resourceName in assembly.GetManifestResourceNames())
                {
                    if (!resourceName.StartsWith("PelsaRix.Client.SeedData.Help.")) continue;
                    // Seed .md content files and the help.json version file
                    if (!resourceName.EndsWith(".md", StringComparison.OrdinalIgnoreCase) &&
                        !resourceName.EndsWith("help.json", StringComparison.OrdinalIgnoreCase)) continue;

                    // "PelsaRix.Client.SeedData.Help.topic-setup.md" -> "topic-setup.md"
                    var fileName = resourceName.Substring("PelsaRix.Client.SeedData.Help.".Length);
                    var destPath = Path.Combine(HelpCacheFolder, fileName);

                    // Same rule as for the JSON files: a help file already on disk, for example
                    // one extracted from a downloaded ZIP, is left alone.
                    if (File.Exists(destPath)) continue;

                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null) continue;
                        using (var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                            stream.CopyTo(fileStream);
                    }
                }
            }
            catch (Exception ex)
            {
                // One catch covers the whole method, so an error stops any remaining seeds but
                // never reaches the caller.
                AppLogger.LogError("SeedDataManager.EnsureSeedData", ex);
            }
        }
    }
}
