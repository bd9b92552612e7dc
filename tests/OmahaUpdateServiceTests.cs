using Google.Hpe.Service.Launch;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.OmahaUpdate;
using Microsoft.Win32;
using Omaha;
using Xunit;

// The tests share the stand-in's apps, the UpdateResult key and the pipe folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OmahaUpdate.Tests
{
    public class OmahaUpdateServiceTests
    {
        const string AppId = "{test-app}";
        const string Product = "OmahaUpdate Tests";
        const string PipeRoot = @"\\.\pipe\";
        const string UpdateResultKey = @"SOFTWARE\Google\" + Product + @"\UpdateResult";

        sealed class TestEnvironment : IBattlestarEnvironment
        {
            public TestEnvironment(string omahaAppId) => OmahaAppId = omahaAppId;
            public string OmahaAppId { get; }
            public string ProductName => Product;
        }

        /// <summary>
        /// xUnit builds a new instance per test, so this runs before each one. Re-registering
        /// replaces the app, which undoes an installed version that an earlier Install or
        /// re-registration changed.
        /// </summary>
        public OmahaUpdateServiceTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UpdateResultKey, throwOnMissingSubKey: false);
            OmahaService.RegisterApp(AppId, Product, "1.0", "1.1");
            foreach (string marker in Directory.GetFiles(PipeRoot))
            {
                // A marker left by a failed earlier run would look like a running applicator to
                // the observe tests.
                File.Delete(marker);
            }
        }

        static IOmahaUpdateService CreateService(string appId = AppId, bool isTest = false) =>
            IOmahaUpdateServiceProvider.OmahaUpdateServiceFactoryModule.CreateOmahaUpdateService(
                new TestEnvironment(appId), new LaunchArgs { IsTest = isTest });

        /// <summary>
        /// Completes only once the service's sequence ends, so every call waits for the whole
        /// command or observation.
        /// </summary>
        static Task<List<OmahaUpdateState>> Run(IAsyncEnumerable<OmahaUpdateState> states) =>
            states.ToListAsync().AsTask();

        [Fact]
        public void Factory_GivesNoOpServiceWithoutAppIdOrInTestLaunch()
        {
            // Both a missing and an empty app ID count as "not managed by Omaha".
            Assert.IsType<NoOpOmahaUpdateService>(CreateService(appId: null));
            Assert.IsType<NoOpOmahaUpdateService>(CreateService(appId: ""));
            Assert.IsType<NoOpOmahaUpdateService>(CreateService(isTest: true));
            Assert.IsType<OmahaUpdateService>(CreateService());
        }

        [Fact]
        public async Task NoOpService_YieldsNoStateAndReturnsZero()
        {
            IOmahaUpdateService service = CreateService(isTest: true);
            Assert.Empty(await Run(OmahaCommandIntent.ForCheck(InstallVariant.Thin).Start(service, default)));
            Assert.Empty(await Run(OmahaCommandIntent.ForUpdate("1.1", InstallVariant.Thin).Start(service, default)));
            Assert.Empty(await Run(service.ObserveExistingUpdateAsync(InstallVariant.Thin, default)));
            Assert.Equal(0, await service.EnableAutoUpdateAsync(true));
        }

        [Fact]
        public async Task Check_ReportsServedVersionOrNoUpdate()
        {
            var last = (await Run(OmahaCommandIntent.ForCheck(InstallVariant.Thin).Start(CreateService(), default))).Last();
            Assert.Equal((OmahaAppCommandStatus.Complete, 0), (last.CommandStatus, last.CommandExitCode));
            Assert.Equal((OmahaUpdateStatus.Ok, "1.1"), (last.UpdateStatus, last.AvailableVersion));

            // Installed now equals served, so Check writes StateNoUpdate instead.
            OmahaService.RegisterApp(AppId, Product, "1.1", "1.1");
            last = (await Run(OmahaCommandIntent.ForCheck(InstallVariant.Thin).Start(CreateService(), default))).Last();
            Assert.Equal((OmahaAppCommandStatus.Complete, 0), (last.CommandStatus, last.CommandExitCode));
            Assert.Equal(OmahaUpdateStatus.NoUpdate, last.UpdateStatus);
        }

        [Fact]
        public async Task Update_ReportsDownloadAndInstallProgress()
        {
            var states = await Run(OmahaCommandIntent.ForUpdate("1.1", InstallVariant.Fat).Start(CreateService(), default));

            AssertRising(states.Select(s => (long) s.BytesDownloaded));
            AssertRising(states.Select(s => (long) s.InstallProgress));
            Assert.True(states.Last().TotalBytesToDownload > 0);
            Assert.Equal(
                (OmahaAppCommandStatus.Complete, 0, OmahaUpdateStatus.Ok, 100),
                (states.Last().CommandStatus, states.Last().CommandExitCode, states.Last().UpdateStatus, states.Last().InstallProgress));
        }

        static void AssertRising(IEnumerable<long> values)
        {
            // Zeros are dropped because states polled before download or install begins read as
            // zero. The rest need at least two distinct values and no decrease.
            var seen = values.Where(v => v > 0).ToList();
            Assert.True(seen.Distinct().Count() >= 2, $"too few values: {string.Join(",", seen)}");
            Assert.Equal(seen.OrderBy(v => v), seen);
        }

        [Fact]
        public async Task Update_ToVersionNotServed_EndsInErrorWithOmahaErrorCode()
        {
            var last = (await Run(OmahaCommandIntent.ForUpdate("9.9", InstallVariant.Thin).Start(CreateService(), default))).Last();

            Assert.Equal(OmahaAppCommandStatus.Complete, last.CommandStatus);
            Assert.Equal(OmahaUpdateStatus.Error, last.UpdateStatus);
            Assert.NotEqual(0, last.OmahaErrorCode);
            // The relevant exit code is expected to be the Omaha error code, not the command's own
            // exit code of 1.
            Assert.Equal(last.OmahaErrorCode, last.RelevantExitCode);
        }

        [Fact]
        public async Task Observe_FollowsRunningUpdateToItsExitCode()
        {
            // Started but not awaited: the delay lets the applicator write the key and marker
            // before the observer starts.
            var update = Run(OmahaCommandIntent.ForUpdate("1.1", InstallVariant.Thin).Start(CreateService(), default));
            // Half a second out of step with the update's polls: Mono's registry loses a key that is open
            // for reading in one thread when another thread closes the same key.
            await Task.Delay(1500);

            var observed = await Run(CreateService().ObserveExistingUpdateAsync(InstallVariant.Thin, default));
            await update;

            Assert.True(observed.Count >= 2);
            // Every state before the last must still be Running; only the final one carries the
            // finished result.
            Assert.All(observed.Take(observed.Count - 1), s => Assert.Equal(OmahaAppCommandStatus.Running, s.CommandStatus));
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(UpdateResultKey);
            Assert.Equal(OmahaAppCommandStatus.Complete, observed.Last().CommandStatus);
            Assert.Equal((int) key.GetValue("ExitCode"), observed.Last().CommandExitCode);
        }

        [Fact]
        public async Task Observe_YieldsNothingWithoutRunningUpdateForThatVariant()
        {
            // Bounds each observation, so an observer that wrongly waits for an update fails
            // rather than hangs.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            Task<List<OmahaUpdateState>> Observe() =>
                Run(CreateService().ObserveExistingUpdateAsync(InstallVariant.Thin, timeout.Token));
            // Neither key nor marker exists yet.
            Assert.Empty(await Observe());

            // Values without a marker describe an applicator that has already ended.
            WriteApplicator("ended", "1.1", InstallVariant.Thin, marker: false).Dispose();
            Assert.Empty(await Observe());

            // Version "c" marks a check, which is not an update to follow.
            WriteApplicator("check", "c", InstallVariant.Thin).Dispose();
            Assert.Empty(await Observe());

            // An update is running, but for Fat while the observer asks for Thin.
            WriteApplicator("fat", "1.1", InstallVariant.Fat).Dispose();
            Assert.Empty(await Observe());
        }

        [Fact]
        public async Task EnableAutoUpdate_ReturnsZero()
        {
            Assert.Equal(0, await CreateService().EnableAutoUpdateAsync(true));
            Assert.Equal(0, await CreateService().EnableAutoUpdateAsync(false));
        }

        // Plays the applicator: writes the key's identifying values and, unless told not to, the pipe marker.
        static RegistryKey WriteApplicator(string executionId, string version, InstallVariant variant, bool marker = true)
        {
            // Values already in the key stay; the constructor's delete is what makes each test
            // start from an empty key.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(UpdateResultKey);
            key.SetValue("", executionId);
            key.SetValue("Version", version);
            key.SetValue("Variant", (int) variant, RegistryValueKind.DWord);
            if (marker)
            {
                File.Create(Path.Combine(PipeRoot, executionId)).Dispose();
            }
            // Returned still open so the caller can keep writing as the applicator would, and
            // dispose it when done.
            return key;
        }

        // Observes an update the test plays, taking the next reported state after each of its writes.
        // A write that changes no reported value is never yielded: the timeout then fails the test.
        static async Task ObserveWrites(string executionId, params (Action<RegistryKey> Write, Action<OmahaUpdateState> Check)[] steps)
        {
            using RegistryKey key = WriteApplicator(executionId, "1.1", InstallVariant.Thin);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Disposing the enumerator ends the observation once the steps are done.
            await using var states = CreateService().ObserveExistingUpdateAsync(InstallVariant.Thin, timeout.Token).GetAsyncEnumerator();
            foreach (var step in steps)
            {
                step.Write(key);
                // Each write must produce exactly one new state before the check runs.
                Assert.True(await states.MoveNextAsync());
                step.Check(states.Current);
            }
        }

        [Fact]
        public Task ByteCounts_NegativeAndSentinelReadAsZero_QwordCountsAreRead() => ObserveWrites("bytes",
            (key =>
            {
                // A negative DWORD count, with a total also written as DWORD, is expected to read
                // as zero for both.
                key.SetValue("BytesDownloaded", -5, RegistryValueKind.DWord);
                key.SetValue("TotalBytesToDownload", 600, RegistryValueKind.DWord);
            }, state => Assert.Equal((0u, 0u), (state.BytesDownloaded, state.TotalBytesToDownload))),
            (key =>
            {
                // QWORD counts are expected back unchanged: 300 of 600.
                key.SetValue("BytesDownloaded", 300L, RegistryValueKind.QWord);
                key.SetValue("TotalBytesToDownload", 600L, RegistryValueKind.QWord);
            }, state => Assert.Equal((300u, 600u), (state.BytesDownloaded, state.TotalBytesToDownload))),
            (key =>
            {
                // The all-ones 32-bit value is the sentinel the test name refers to; both counts
                // are expected to read as zero.
                key.SetValue("BytesDownloaded", 0xffffffffL, RegistryValueKind.QWord);
                key.SetValue("TotalBytesToDownload", 0xffffffffL, RegistryValueKind.QWord);
            }, state => Assert.Equal((0u, 0u), (state.BytesDownloaded, state.TotalBytesToDownload))));

        [Fact]
        public Task InstallProgress_LeftoverHundredReadsAsZeroUntilRealProgress() => ObserveWrites("progress",
            (key =>
            {
                // A 100 left over from an earlier install must read as 0 while installing, until
                // real progress is seen.
                key.SetValue("StateValue", (int) OmahaUpdateStatus.Installing, RegistryValueKind.DWord);
                key.SetValue("InstallProgress", 100, RegistryValueKind.DWord);
            }, state => Assert.Equal((OmahaUpdateStatus.Installing, 0), (state.UpdateStatus, state.InstallProgress))),
            (key => key.SetValue("InstallProgress", 40, RegistryValueKind.DWord),
                state => Assert.Equal(40, state.InstallProgress)),
            (key => key.SetValue("InstallProgress", 100, RegistryValueKind.DWord),
                state => Assert.Equal(100, state.InstallProgress)));

        [Fact]
        public Task ValuesOfAnotherExecutionId_AreNotReported() => ObserveWrites("mine",
            (key => key.SetValue("AvailableVersion", "1.1"),
                state => Assert.Equal("1.1", state.AvailableVersion)),
            (key => key.SetValue("", "another"),
                state => Assert.Equal(new OmahaUpdateState(OmahaAppCommandStatus.Running), state)));
    }
}
