using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace velrevia.Core
{
    public static class FpsApiClient
    {
        private static readonly string[] FallbackDomains =
        [
            "web.service-host.example",
            "service-host.example",
            "service-host-com.example",
            "service-host-eu.example",
            "service-host-su.example"
        ];

        // Shared, single-instance HttpClient: a shared handler keeps a pool
        // of keep-alive connections that get reused across calls.
        private static readonly HttpClientHandler SharedHandler = new()
        {
            UseProxy = false, // direct connection, the system proxy is not used
        };
        private static readonly HttpClient SharedClient = new(SharedHandler)
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private static ILogger logger = di.FpsComponent.FpsModule.Logger;

        // FENDAZA_API_URL (one base address, or several separated by ';'), read on each call, takes
        // the place of https:// and each fallback domain.
        private static string[] BaseAddresses() =>
            Environment.GetEnvironmentVariable("FENDAZA_API_URL")?
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(address => address.TrimEnd('/')).ToArray()
            ?? FallbackDomains.Select(domain => $"https://{domain}").ToArray();

        public static string ExtractPath(string fullUrl)
        {
            return new Uri(fullUrl).AbsolutePath;
        }

        public static async Task<HttpResponseMessage?> GetWithFallbackAsync(
            string path,
            int timeoutPerDomainSeconds)
        {
            HttpResponseMessage? lastResponse = null;

            foreach (var domain in BaseAddresses())
            {
                try
                {
                    var url = $"{domain}{path}";
                    logger.LogMessage($"Trying {domain}...");

                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutPerDomainSeconds));

                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.TryAddWithoutValidation("User-Agent", AppVersion.UserAgent);
                    request.Headers.TryAddWithoutValidation("Accept-Language", AppVersion.UserLanguage);
                    // Both the per-domain token and the 10-second client Timeout apply, so a
                    // timeoutPerDomainSeconds above 10 is effectively capped at 10. Either timeout
                    // surfaces as TaskCanceledException.
                    var response = await SharedClient.SendAsync(request, cts.Token);

                    if (response.IsSuccessStatusCode)
                    {
                        logger.LogMessage($"Success from {domain}");
                        // Ownership passes to the caller, who must dispose the response.
                        return response;
                    }

                    var statusCode = (int)response.StatusCode;
                    // A 4xx comes from a server that was reached and rejected the request, so
                    // other domains would answer the same; it is returned without trying further.
                    if (statusCode >= 400 && statusCode < 500)
                    {
                        logger.LogMessage($"Client error {statusCode} from {domain}");
                        return response;
                    }

                    logger.LogMessage($"Server error {statusCode} from {domain}, trying next...");
                    // A later 5xx replaces the earlier one without disposing it. The caller gets
                    // the last server error only when every domain failed or errored, and null
                    // when none responded.
                    lastResponse = response;

                }
                catch (TaskCanceledException)
                {
                    logger.LogMessage($"Request to {domain} timed out, trying next...");
                    continue;
                }
                catch (HttpRequestException ex)
                {
                    logger.LogMessage($"Request to {domain} failed: {ex.Message}, trying next...");
                    continue;
                }
                catch (Exception ex)
                {
                    logger.LogMessage($"Request to {domain} error: {ex.Message}, trying next...");
                    continue;
                }
            }

            return lastResponse;
        }

        /// <summary>
        /// Never throws. If every domain fails, the report is dropped and each failure is only
        /// logged.
        /// </summary>
        public static async Task ReportConnectionAsync(string serverIp, string connectionResult)
        {
            // Serialized as {"ip":"...","result":"..."}; property names are lowercase because they
            // come from the anonymous type.
            var dto = new { ip = serverIp, result = connectionResult };

            foreach (var domain in BaseAddresses())
            {
                try
                {
                    var url = $"{domain}/api/server-error";
                    var content = new StringContent(
                        JsonConvert.SerializeObject(dto),
                        Encoding.UTF8,
                        "application/json");

                    using var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Headers.TryAddWithoutValidation("User-Agent", AppVersion.UserAgent);
                    request.Headers.TryAddWithoutValidation("Accept-Language", AppVersion.UserLanguage);
                    request.Content = content;
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                    var response = await SharedClient.SendAsync(request, cts.Token);
                    // Stops at the first domain that accepts the report. Non-success and failed
                    // responses move on to the next domain, so a report can reach more than one
                    // domain only if an earlier one accepted it without signalling success.
                    if (response.IsSuccessStatusCode)
                        break;

                    logger.LogMessage($"Report to {domain} failed: {response.StatusCode}");
                }
                catch (Exception ex)
                {
                    logger.LogMessage($"Report to {domain} failed: {ex.Message}");
                }
            }
        }
    }
}
