using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelsaRix.Client.ApiClients;
using PelsaRix.Client.Helper;
using PelsaRix.Client.Models;
using PelsaRix.Client.Services;
using PelsaRix.Client.Shared.Exceptions;
using PelsaRix.Client.State;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.OriFiles.Enums;
using PelsaRix.Shared.Domain.Subscriptions;
using PelsaRix.Shared.Domain.Subscriptions.DTO;
using PelsaRix.Shared.Services;
using PelsaRix.StubApi;
using Xunit;
using ApiService = PelsaRix.Client.Shared.Services.ApiService;

namespace PelsaRix.Client.Tests
{
    /// <summary>
    /// The file repositories (ORI files, DAMOS, VAG flash, immobilizer files) through
    /// OriFilesApiClient, as the screens call it, against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class FileRepositoryTests : IDisposable
    {
        private readonly StandInServer _server;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pelsarix-files-" + Guid.NewGuid().ToString("N"));

        public FileRepositoryTests(StandInServer server)
        {
            _server = server;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            SessionState.CurrentSubscription = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Records every report at once (Progress&lt;T&gt; would post them later).
        /// </summary>
        private class ProgressLog : IProgress<DownloadProgress>
        {
            public readonly List<DownloadProgress> Reports = new List<DownloadProgress>();
            public Action<DownloadProgress> OnReport;

            public void Report(DownloadProgress value)
            {
                lock (Reports) Reports.Add(value);
                OnReport?.Invoke(value);
            }
        }

        private static async Task<int> CategoryIdAsync(OriFilesApiClient client, string name)
        {
            // As the screens resolve it: first name match, ignoring case.
            var categories = await client.GetCategoriesAsync();
            return categories.First(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Id;
        }

        [Fact]
        public async Task CategoryLookupFindsEachRepositoryAndItsIdLimitsTheSearch()
        {
            await _server.SignInNewUserAsync();
            var client = new OriFilesApiClient();

            var categories = await client.GetCategoriesAsync();
            var damosId = await CategoryIdAsync(client, ConstantsComon.CategoryNames.DamosCalibration);
            var damos = await client.SearchAsync(new OriFileSearchRequest { CategoryId = damosId });

            Assert.Contains(categories, c => c.Name == ConstantsComon.CategoryNames.Ecu);
            Assert.Contains(categories, c => c.Name == "IMMOBILIZER_FILES");
            Assert.NotEmpty(damos.Items);
            Assert.All(damos.Items, i => Assert.Equal(".a2l", i.FileExtension));
        }

        [Fact]
        public async Task SearchFlattensEachGroupIntoOneRowPerFileWithTheGroupData()
        {
            await _server.SignInNewUserAsync();
            var client = new OriFilesApiClient();
            var ecuId = await CategoryIdAsync(client, ConstantsComon.CategoryNames.Ecu);

            var page = await client.SearchAsync(new OriFileSearchRequest { PartNumber = "04L906021DT", CategoryId = ecuId });

            // One group (part and software number) holding two visible files; the hidden one is
            // never listed.
            Assert.Equal(1, page.TotalCount);
            Assert.Equal(new[] { 101, 102 }, page.Items.Select(i => i.FileId).OrderBy(i => i));
            Assert.All(page.Items, i =>
            {
                Assert.Equal("04L906021DT", i.PartNumber);
                Assert.Equal("1037541778", i.SoftwareNumber);
                Assert.Equal("Volkswagen", i.Brand);
                Assert.Equal("EDC17C64", i.EcuBuild);
            });
            Assert.Equal("04L906021DT_1037541778_ori.bin", page.Items.Single(i => i.FileId == 101).FullFileName);
            Assert.Equal(AccessLevel.Subscription, page.Items.Single(i => i.FileId == 102).AccessLevel);
        }

        [Fact]
        public async Task SearchPagesThroughTheGroupsWithTheServersTotalsAndFlags()
        {
            await _server.SignInNewUserAsync();
            var client = new OriFilesApiClient();
            var ecuId = await CategoryIdAsync(client, ConstantsComon.CategoryNames.Ecu);

            var pages = new List<OriSearchResultPage>();
            for (var number = 1; pages.Count == 0 || pages.Last().HasNext; number++)
            {
                pages.Add(await client.SearchAsync(new OriFileSearchRequest { CategoryId = ecuId, Page = number, PageSize = 2 }));
            }

            var first = pages.First();
            var ids = pages.SelectMany(p => p.Items).Select(i => i.FileId).ToList();
            Assert.True(first.TotalCount > 2);
            Assert.Equal((first.TotalCount + 1) / 2, first.TotalPages);
            Assert.Equal(first.TotalPages, pages.Count);
            Assert.False(first.HasPrevious);
            Assert.All(pages.Skip(1), p => Assert.True(p.HasPrevious));
            Assert.Equal(ids.Count, ids.Distinct().Count());
            Assert.DoesNotContain(108, ids);
        }

        [Fact]
        public async Task DownloadUnpacksTheSingleEntryOntoThePathAndReportsEachStage()
        {
            await _server.SignInNewUserAsync();
            var client = new OriFilesApiClient();
            var path = Path.Combine(_folder, "sub", "ecu.bin");
            var log = new ProgressLog();

            await client.DownloadAsync(101, path, new DownloadContext { Progress = log });

            var expected = FileCatalog.GenerateContent(FileCatalog.Load().Files.Single(f => f.Id == 101));
            Assert.Equal(expected, File.ReadAllBytes(path));
            Assert.Equal(new[] { "ecu.bin" }, Directory.GetFiles(Path.GetDirectoryName(path)).Select(Path.GetFileName));
            var downloaded = log.Reports.Last(r => r.Stage == DownloadStage.Downloading);
            var extracted = log.Reports.Last(r => r.Stage == DownloadStage.Extracting);
            Assert.Equal(100d, downloaded.Percentage);
            Assert.Equal(expected.Length, extracted.BytesProcessed);
            Assert.Equal(TimeSpan.Zero, extracted.EstimatedTimeRemaining);
            Assert.Equal(DownloadStage.Finalizing, log.Reports.Last().Stage);
        }

        [Fact]
        public async Task ALockedFileThrowsSubscriptionRequiredAndWritesNothing()
        {
            await _server.SignInNewUserAsync();
            var client = new OriFilesApiClient();
            var path = Path.Combine(_folder, "locked.bin");

            var ex = await Assert.ThrowsAsync<SubscriptionRequiredException>(() => client.DownloadAsync(102, path));

            Assert.Equal("Subscription", ex.RequiredAccessLevel);
            Assert.Empty(Directory.GetFiles(_folder));
        }

        [Fact]
        public async Task AFailedOrCancelledDownloadLeavesTheExistingFileUntouched()
        {
            await _server.SignInNewUserAsync();
            var client = new OriFilesApiClient();
            var path = Path.Combine(_folder, "keep.bin");
            File.WriteAllText(path, "previous file");

            // An unknown id: the server answers 404.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadAsync(9999, path));

            // Cancelled once the first bytes are reported.
            using (var cts = new CancellationTokenSource())
            {
                var log = new ProgressLog { OnReport = _ => cts.Cancel() };
                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => client.DownloadAsync(101, path, new DownloadContext { Progress = log, CancellationToken = cts.Token }));
            }

            Assert.Equal("previous file", File.ReadAllText(path));
            Assert.Equal(new[] { "keep.bin" }, Directory.GetFiles(_folder).Select(Path.GetFileName));
        }

        /// <summary>
        /// Gives 8 KB every 40 ms, a steady speed, until its chunks are read.
        /// </summary>
        private sealed class SlowStream : Stream
        {
            private int _chunksLeft;
            public SlowStream(int chunks) { _chunksLeft = chunks; }
            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                if (_chunksLeft-- <= 0) return 0;
                await Task.Delay(40, cancellationToken);
                return Math.Min(count, 8192);
            }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        [Fact]
        public async Task TheTimeLeftFollowsTheSpeedAfterTheSpeedWindowStartsAgain()
        {
            // About 5 s at a steady speed: the speed window starts again after 3 s.
            const int chunks = 110;
            const long total = chunks * 8192L;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var reports = new List<(double? Eta, long Bytes, double At)>();
            var log = new ProgressLog { OnReport = p => reports.Add((p.EstimatedTimeRemaining?.TotalSeconds, p.BytesProcessed, clock.Elapsed.TotalSeconds)) };

            await DownloadStreamHelper.CopyToWithProgressAsync(new SlowStream(chunks), Stream.Null, total, DownloadStage.Downloading, new DownloadContext { Progress = log });

            // No estimate for the first 0.5 s of each window: the second window's first estimate
            // comes after the second gap.
            var firstWindow = reports.FindIndex(r => r.Eta != null);
            var gap = reports.FindIndex(firstWindow, r => r.Eta == null);
            var secondWindow = reports.FindIndex(gap, r => r.Eta != null);
            Assert.True(secondWindow > 0);
            var (eta, bytes, at) = reports[secondWindow];
            // Against the time left at the average speed so far.
            Assert.True(eta.Value / ((total - bytes) / (bytes / at)) > 0.4, $"{eta} s left at {bytes} bytes after {at} s");
        }

        [Fact]
        public async Task AnEmptyEntryIsExtractedAsAnEmptyFile()
        {
            var zipPath = Path.Combine(_folder, "empty.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntry("empty.bin");
            }
            var path = Path.Combine(_folder, "empty.bin");

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                await DownloadStreamHelper.ExtractZipEntryAsync(zip.Entries.Single(), path, new DownloadContext());
            }

            Assert.Equal(0, new FileInfo(path).Length);
        }

        [Fact]
        public async Task TheLockRuleFollowsThePlanAndAgreesWithTheServer()
        {
            var phone = await _server.SignInNewUserAsync();

            // Free (no subscription known yet): only Free files open.
            SessionState.CurrentSubscription = null;
            var free = new OriSearchResultItem { AccessLevel = AccessLevel.Free };
            var subscription = new OriSearchResultItem { AccessLevel = AccessLevel.Subscription };
            var premium = new OriSearchResultItem { AccessLevel = AccessLevel.Premium };
            Assert.False(free.IsLocked);
            Assert.True(subscription.IsLocked);
            Assert.True(premium.IsLocked);

            // A paid plan set on the server and read back as the client does.
            await _server.PostJsonAsync("/stub/users/plan", new { Identifier = phone, Plan = "Pro" });
            var json = await new ApiService(TokenStore.GetAccessToken()).GetStringOrThrowAsync(ConstantsComon.HomeApiUrl + "/api/subscriptions/current");
            SessionState.CurrentSubscription = JsonConvert.DeserializeObject<CurrentSubscriptionDto>(json);

            Assert.Equal(PlanTier.Pro, SessionState.CurrentSubscription.EffectivePlanTier);
            Assert.False(subscription.IsLocked);
            Assert.True(premium.IsLocked);
            var client = new OriFilesApiClient();
            await client.DownloadAsync(102, Path.Combine(_folder, "open.bin"));
            await Assert.ThrowsAsync<SubscriptionRequiredException>(() => client.DownloadAsync(104, Path.Combine(_folder, "closed.bin")));
        }

        [Fact]
        public void VehicleCascadeGoesFromBrandToEcuModelIgnoringCase()
        {
            var vehicles = new VehicleDataService(Path.Combine(AppContext.BaseDirectory, "SeedData", "vehicles-list.json"));

            Assert.Contains("Volkswagen", vehicles.GetBrands());
            Assert.Equal(new[] { "Golf 7" }, vehicles.GetModelsForBrand("volkswagen"));
            Assert.Equal(new[] { "Continental", "Bosch" }, vehicles.GetEcuMakersForModel("Volkswagen", "GOLF 7"));
            Assert.Equal(new[] { "SIMOS18.1", "PCR2.1" }, vehicles.GetEcuModelsForMaker("Volkswagen", "Golf 7", "continental"));
            Assert.Empty(vehicles.GetEcuModelsForMaker("Volkswagen", "Passat", "Bosch"));
            Assert.Empty(new VehicleDataService(Path.Combine(AppContext.BaseDirectory, "missing.json")).GetBrands());
        }
    }
}
