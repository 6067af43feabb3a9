using velrevia.Core.di;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace velrevia.Core
{
    public class InternetChecker
    {
        private string[] hosts = ["https://ya.ru", "https://google.com"];
        private ILogger logger = FpsComponent.FpsModule.Logger;

        // Shared, direct (no system proxy) client for reachability checks;
        // a static shared handler reuses keep-alive connections.
        private static readonly HttpClient DirectClient = new(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        public async Task<bool> IsInternetAvailable()
        {
            foreach (var host in hosts)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Head, host);
                    using var response = await DirectClient.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead);
                    // Any HTTP response, including an error status, counts as reachable; only a
                    // transport failure or a 5-second timeout moves on to the next host.
                    return true;
                }
                catch (Exception)
                {
                    logger.LogMessage($"{host} is unavailable");
                }
            }

            return false;
        }

        public async Task<bool> IsInternetAvailableViaProxy(Settings settings, string ip)
        {
            foreach (var host in hosts)
            {
                if (await IsHostReachableAsync(host, settings, ip))
                {
                    return true;
                }
            }

            return false;
        }

        private async Task<bool> IsHostReachableAsync(string host, Settings settings, string ip)
        {
            try
            {
                string hostname = host.Replace("https://", "").Replace("http://", "");
                // This token limits only the TLS handshake; the connect, CONNECT write and status
                // read have no timeout here.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var client = new TcpClient();
                // Connects to a local proxy on settings.Port, so this checks reachability through
                // that proxy. The ip argument is used only in log text.
                await client.ConnectAsync("127.0.0.1", settings.Port);
                using var stream = client.GetStream();
                using var writer = new StreamWriter(stream, Encoding.ASCII, leaveOpen: true);
                // This reader may buffer bytes past the status line. Any response headers after
                // the status line are not consumed before TLS starts over the same stream.
                using var reader = new StreamReader(stream, Encoding.ASCII);
                await writer.WriteAsync($"CONNECT {hostname}:443 HTTP/1.1\r\n" +
                                        $"Host: {hostname}:443\r\n" +
                                        "\r\n");
                await writer.FlushAsync();

                string? statusLine = await reader.ReadLineAsync();

                // Substring match, so any status line containing "200" anywhere is taken as a
                // successful tunnel.
                if (statusLine == null || !statusLine.Contains("200"))
                {
                    return false;
                }

                using var sslStream = new SslStream(stream, leaveInnerStreamOpen: false);
                var sslOptions = new SslClientAuthenticationOptions
                {
                    TargetHost = hostname,
                };

                // Completing a TLS handshake, with the certificate checked against hostname,
                // proves the tunnel reaches the real host and not just the proxy.
                await sslStream.AuthenticateAsClientAsync(sslOptions, cts.Token);
                return true;
            }
            catch (Exception)
            {
                logger.LogMessage($"{host} is unavailable via {ip}");
                return false;
            }
        }

        public void TraceRoute(string ip, Action onDiagnosticsCompleted)
        {
            new Thread(() =>
            {
                // Rejects anything that is not a valid hostname or IP, which also keeps arbitrary
                // text out of the cmd command line below.
                if (Uri.CheckHostName(ip) == UriHostNameType.Unknown)
                {
                    logger.LogMessage($"Invalid trace target: {ip}");
                    onDiagnosticsCompleted();
                    return;
                }

                string fileName;
                string arguments;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Switch console output code page to UTF-8 so localized
                    // tracert output is read correctly.
                    fileName = "cmd";
                    // chcp runs in the same cmd session before tracert, so tracert writes UTF-8,
                    // matching StandardOutputEncoding.
                    arguments = $"/C chcp 65001 >NUL & tracert {ip}";
                }
                else
                {
                    fileName = "traceroute";
                    arguments = ip;
                }

                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        StandardOutputEncoding = Encoding.UTF8
                    };

                    using var process = new Process { StartInfo = psi };
                    process.Start();

                    string? line;
                    // Stderr is redirected but never read; if the child fills the stderr pipe it
                    // can block while this loop waits on stdout.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        logger.LogMessage(line);
                    }

                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex);
                }
                finally
                {
                    // Runs in every case, including process start failure, so the caller is always
                    // notified exactly once.
                    onDiagnosticsCompleted();
                }
            })
            { IsBackground = true }.Start();
        }
    }
}
