using Newtonsoft.Json.Linq;
using velrevia.Core.di;

namespace velrevia.Core
{
    /// <summary>
    /// Asks the API whether a newer build exists and downloads it. Never throws: every failure ends
    /// in OnUpdateFailed. Awaits keep the caller's context, so the callbacks arrive on its thread.
    /// </summary>
    public class Updater
    {
        // Sent as appBuild in the user agent; the backend compares it with its latest build.
        public const int CurrentBuildNumber = 19;
        public const string CurrentBuildVersion = "4.7.17";

        // No client timeout: a large download may take longer than an API call.
        private static readonly HttpClient DownloadClient = new() { Timeout = Timeout.InfiniteTimeSpan };

        private readonly IUpdaterCallback callback;
        private readonly ILogger logger = FpsComponent.FpsModule.Logger;
        private string? updateUrl;

        public Updater(IUpdaterCallback callback)
        {
            this.callback = callback;
        }

        // The backend answers {"updateAvailable": bool, "url": "<absolute zip url>"}.
        public async Task CheckForUpdatesAsync()
        {
            bool? updateAvailable = null;
            try
            {
                using var response = await FpsApiClient.GetWithFallbackAsync("/api/update", 5);
                if (response is { IsSuccessStatusCode: true })
                {
                    var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                    updateAvailable = (bool?)answer["updateAvailable"];
                    updateUrl = (string?)answer["url"];
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex);
            }

            if (updateAvailable == true && updateUrl != null)
                callback.OnUpdateRequired();
            else if (updateAvailable == false)
                callback.OnUpdateNotRequired();
            else
                callback.OnUpdateFailed();
        }

        // Streams the url the check returned to path, reporting progress after each chunk.
        public async Task DownloadUpdateAsync(string path)
        {
            try
            {
                using var response = await DownloadClient.GetAsync(updateUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long totalBytes = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long downloadedBytes = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    downloadedBytes += read;
                    callback.OnDownloadProgress(downloadedBytes, totalBytes);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex);
                callback.OnUpdateFailed();
                return;
            }

            callback.OnUpdateDownloaded();
            callback.OnUpdateSuccess();
        }
    }
}
