using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelsaRix.Client.Helper;
using Xunit;

namespace PelsaRix.Client.Tests
{
    /// <summary>
    /// The reference data in the user's data folder: the seed copy at start and the data sync
    /// after sign-in against the stand-in. Both classes write to the real data folder
    /// (ApplicationData/Pelsarix), so each test puts aside the data files already there and puts
    /// them back afterwards.
    /// </summary>
    [Collection("StandIn")]
    public class OfflineDataTests : IDisposable
    {
        private static readonly string[] JsonFiles = { "DtcList.json", "EcuCloneList.json", "EcuListInfos.json", "vehicles-list.json" };

        private readonly StandInServer _server;
        private readonly string _dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelsarix");
        private readonly string _helpFolder;
        private readonly string _asideFolder = Path.Combine(Path.GetTempPath(), "pelsarix-offline-tests-" + Guid.NewGuid().ToString("N"));

        public OfflineDataTests(StandInServer server)
        {
            _server = server;
            _helpFolder = Path.Combine(_dataFolder, "Help");
            Directory.CreateDirectory(_dataFolder);
            Directory.CreateDirectory(_asideFolder);
            foreach (var name in JsonFiles)
            {
                if (File.Exists(Path.Combine(_dataFolder, name)))
                    File.Move(Path.Combine(_dataFolder, name), Path.Combine(_asideFolder, name));
            }
            if (Directory.Exists(_helpFolder))
                Directory.Move(_helpFolder, Path.Combine(_asideFolder, "Help"));
        }

        public void Dispose()
        {
            foreach (var name in JsonFiles)
            {
                File.Delete(Path.Combine(_dataFolder, name));
                if (File.Exists(Path.Combine(_asideFolder, name)))
                    File.Move(Path.Combine(_asideFolder, name), Path.Combine(_dataFolder, name));
            }
            if (Directory.Exists(_helpFolder))
                Directory.Delete(_helpFolder, true);
            if (Directory.Exists(Path.Combine(_asideFolder, "Help")))
                Directory.Move(Path.Combine(_asideFolder, "Help"), _helpFolder);
            Directory.Delete(_asideFolder, true);
        }

        [Fact]
        public async Task SyncDownloadsTheMissingFilesAndUnpacksTheHelpZip()
        {
            await DataSyncManager.SyncAllAsync();

            foreach (var (name, module) in new[] { ("DtcList.json", "dtc"), ("EcuCloneList.json", "ecu-cloning"), ("EcuListInfos.json", "ecu-infos"), ("vehicles-list.json", "vehicles") })
            {
                Assert.Equal(await RemoteVersionAsync(module), LocalVersion(Path.Combine(_dataFolder, name)));
            }
            // The stand-in's DTC list is its own copy, one code more than the seed.
            Assert.Contains("P0234", File.ReadAllText(Path.Combine(_dataFolder, "DtcList.json")));

            Assert.Equal(await RemoteVersionAsync("help"), LocalVersion(Path.Combine(_helpFolder, "help.json")));
            var helpIndex = JObject.Parse(File.ReadAllText(Path.Combine(_helpFolder, "help.json")));
            foreach (var entry in helpIndex["data"])
            {
                Assert.True(File.Exists(Path.Combine(_helpFolder, (string)entry["file"])), (string)entry["file"]);
            }
        }

        [Fact]
        public async Task SyncKeepsAFileOfTheSameVersionAndReplacesOneOfANewVersion()
        {
            // Local copies at the server's current versions, each marked so a download shows.
            foreach (var (name, module) in new[] { ("DtcList.json", "dtc"), ("EcuCloneList.json", "ecu-cloning"), ("EcuListInfos.json", "ecu-infos"), ("vehicles-list.json", "vehicles") })
            {
                WriteMarked(Path.Combine(_dataFolder, name), await RemoteVersionAsync(module));
            }
            Directory.CreateDirectory(_helpFolder);
            WriteMarked(Path.Combine(_helpFolder, "help.json"), await RemoteVersionAsync("help"));
            File.WriteAllText(Path.Combine(_helpFolder, "local-only.md"), "# Local");

            var newDtcVersion = "dtc-" + Guid.NewGuid().ToString("N");
            var newHelpVersion = "help-" + Guid.NewGuid().ToString("N");
            await _server.PostJsonAsync("/stub/data/dtc/version", new { version = newDtcVersion });
            await _server.PostJsonAsync("/stub/data/help/version", new { version = newHelpVersion });

            await DataSyncManager.SyncAllAsync();

            // Same version: kept as it was.
            Assert.Equal("kept", (string)JObject.Parse(File.ReadAllText(Path.Combine(_dataFolder, "EcuCloneList.json")))["marker"]);
            Assert.Equal("kept", (string)JObject.Parse(File.ReadAllText(Path.Combine(_dataFolder, "vehicles-list.json")))["marker"]);

            // New version: the server's file replaces the local one.
            var dtc = JObject.Parse(File.ReadAllText(Path.Combine(_dataFolder, "DtcList.json")));
            Assert.Equal(newDtcVersion, (string)dtc["metadata"]["version"]);
            Assert.Null(dtc["marker"]);
            Assert.NotEmpty((JArray)dtc["dtc_codes"]);

            // A new help version replaces the whole help folder with the zip's content.
            Assert.Equal(newHelpVersion, LocalVersion(Path.Combine(_helpFolder, "help.json")));
            Assert.False(File.Exists(Path.Combine(_helpFolder, "local-only.md")));
            Assert.True(File.Exists(Path.Combine(_helpFolder, "welcome.md")));
        }

        [Fact]
        public void SeedCopiesTheEmbeddedFilesAndKeepsTheOnesAlreadyThere()
        {
            File.WriteAllText(Path.Combine(_dataFolder, "DtcList.json"), "{\"marker\":\"kept\"}");
            Directory.CreateDirectory(_helpFolder);
            File.WriteAllText(Path.Combine(_helpFolder, "welcome.md"), "# Kept");

            SeedDataManager.EnsureSeedData();

            Assert.Equal("{\"marker\":\"kept\"}", File.ReadAllText(Path.Combine(_dataFolder, "DtcList.json")));
            Assert.Equal("# Kept", File.ReadAllText(Path.Combine(_helpFolder, "welcome.md")));

            foreach (var name in new[] { "EcuCloneList.json", "EcuListInfos.json", "vehicles-list.json" })
            {
                Assert.Equal(Embedded("PelsaRix.Client.SeedData." + name), File.ReadAllText(Path.Combine(_dataFolder, name)));
            }
            var helpIndex = JObject.Parse(File.ReadAllText(Path.Combine(_helpFolder, "help.json")));
            Assert.NotNull(helpIndex["metadata"]["version"]);
            foreach (var entry in helpIndex["data"])
            {
                Assert.True(File.Exists(Path.Combine(_helpFolder, (string)entry["file"])), (string)entry["file"]);
            }
        }

        private async Task<string> RemoteVersionAsync(string module)
        {
            var json = await _server.Http.GetStringAsync(_server.Url + "/api/data/" + module + "/version");
            return (string)JObject.Parse(json)["version"];
        }

        private static string LocalVersion(string path)
        {
            return (string)JObject.Parse(File.ReadAllText(path))["metadata"]["version"];
        }

        private static void WriteMarked(string path, string version)
        {
            File.WriteAllText(path, new JObject { ["metadata"] = new JObject { ["version"] = version }, ["marker"] = "kept" }.ToString());
        }

        private static string Embedded(string resourceName)
        {
            using (var stream = typeof(OfflineDataTests).Assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
