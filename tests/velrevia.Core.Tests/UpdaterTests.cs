namespace velrevia.Core.Tests
{
    public class UpdaterTests
    {
        // Records the callbacks as the splash screen receives them.
        private class RecordingSplash : IUpdaterCallback
        {
            public List<string> Calls { get; } = new();
            public long LastDownloaded, LastTotal;

            public void OnUpdateRequired() => Calls.Add("required");
            public void OnUpdateNotRequired() => Calls.Add("not required");
            public void OnUpdateFailed() => Calls.Add("failed");
            public void OnUpdateDownloaded() => Calls.Add("downloaded");
            public void OnUpdateSuccess() => Calls.Add("success");

            public void OnDownloadProgress(long downloadedBytes, long totalBytes)
            {
                if (!Calls.Contains("progress")) Calls.Add("progress");
                (LastDownloaded, LastTotal) = (downloadedBytes, totalBytes);
            }
        }

        [Fact]
        public async Task ANewerBuild_IsRequired_AndDownloadsByteForByte()
        {
            using var module = new TestModule();
            var zip = new byte[300_000];
            new Random(7).NextBytes(zip);
            File.WriteAllBytes(Path.Combine(module.ApiData, "fendazaservice.zip"), zip);
            File.WriteAllText(Path.Combine(module.ApiData, "latest-build"), $"{Updater.CurrentBuildNumber + 1}");
            module.StartServiceHost();
            var splash = new RecordingSplash();
            var updater = new Updater(splash);
            string target = module.Files.ProvidePath("fendazaservice_update.zip");

            await updater.CheckForUpdatesAsync();
            await updater.DownloadUpdateAsync(target);

            Assert.Equal(new[] { "required", "progress", "downloaded", "success" }, splash.Calls);
            Assert.Equal((zip.Length, zip.Length), (splash.LastDownloaded, splash.LastTotal));
            Assert.Equal(zip, File.ReadAllBytes(target));
        }

        [Fact]
        public async Task TheSameBuild_IsNotRequired()
        {
            using var module = new TestModule();
            File.WriteAllText(Path.Combine(module.ApiData, "latest-build"), $"{Updater.CurrentBuildNumber}");
            module.StartServiceHost();
            var splash = new RecordingSplash();

            await new Updater(splash).CheckForUpdatesAsync();

            Assert.Equal(new[] { "not required" }, splash.Calls);
        }

        [Fact]
        public async Task NoServerAnswering_FailsTheCheck_AndADownloadWithoutAnUpdate()
        {
            using var module = new TestModule();
            var splash = new RecordingSplash();
            var updater = new Updater(splash);

            await updater.CheckForUpdatesAsync();
            await updater.DownloadUpdateAsync(module.Files.ProvidePath("fendazaservice_update.zip"));

            Assert.Equal(new[] { "failed", "failed" }, splash.Calls);
        }
    }
}
