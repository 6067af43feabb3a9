using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using velrevia.Core.di;

namespace velrevia.Core
{
    /// <summary>
    /// Connects: fetches the key of the saved credentials link, starts the local server with it,
    /// applies the chosen proxy mode and checks the internet through it. Disconnect undoes it all.
    /// </summary>
    public class FendaZaManager
    {
        private static readonly TimeSpan PortWait = TimeSpan.FromSeconds(5);

        public IUiCallbacks UiCallbacks { get; }
        public bool ProxyEnabled { get; private set; }
        // A key with "allowSystemProxy": false forbids the system proxy mode.
        public bool AllowSystemProxy { get; private set; } = true;

        private readonly FpsModule module = FpsComponent.FpsModule;
        private readonly InternetChecker internetChecker = new();
        private Action<bool>? connectionListener;
        private Process? localServer;
        // The key's server address, kept for diagnostics and reports.
        private string serverIp = "";
        // The port the running local server listens on, and the proxy modes applied on it.
        private int serverPort;
        private bool systemProxyApplied;
        private bool pacProxyApplied;

        public FendaZaManager(IUiCallbacks uiCallbacks)
        {
            UiCallbacks = uiCallbacks;
        }

        // One listener, told true on connect and false on disconnect.
        public void SetConnectionListener(Action<bool>? listener)
        {
            connectionListener = listener;
        }

        public async Task Connect()
        {
            if (ProxyEnabled)
                return;
            var settings = Settings.Load();
            if (!LinkValidator.ValidateCredentialsLink(settings.CredentialsLink, UiCallbacks))
                return;

            using var response = await FpsApiClient.GetWithFallbackAsync(FpsApiClient.ExtractPath(settings.CredentialsLink), 5);
            if (response == null)
            {
                ShowToast(await internetChecker.IsInternetAvailable() ? "ServerUnavailable" : "NoInternet", 3);
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                ShowToast((int)response.StatusCode < 500 ? "KeyRejected" : "ServerUnavailable", 3);
                return;
            }

            serverPort = settings.Port;
            if (!await StartLocalServer(await response.Content.ReadAsStringAsync()))
            {
                StopLocalServer();
                ShowToast("ConnectionFailed", 3);
                return;
            }

            ApplyProxyMode(settings);
            ProxyEnabled = true;
            connectionListener?.Invoke(true);
            ShowToast("Connected", 1);

            // Stays connected when the check fails: that is when the user runs Diagnostics.
            if (!await internetChecker.IsInternetAvailableViaProxy(settings, serverIp))
            {
                ShowToast("ConnectionFailed", 2);
                await FpsApiClient.ReportConnectionAsync(serverIp, "unavailable");
            }
        }

        // Writes the key for the local server, starts it and waits until its port accepts a connection.
        private async Task<bool> StartLocalServer(string key)
        {
            try
            {
                var keyJson = JObject.Parse(key);
                serverIp = (string?)keyJson["ip"] ?? "";
                AllowSystemProxy = (bool?)keyJson["allowSystemProxy"] ?? true;
                string configPath = module.FileManager.ProvidePath("fendazalocalserver.json");
                File.WriteAllText(configPath, key);
                localServer = Process.Start(new ProcessStartInfo
                {
                    FileName = module.FileManager.ProvidePath("fendazalocalserver.exe"),
                    Arguments = $"--config \"{configPath}\" --port {serverPort}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                module.Logger.LogError(ex);
                return false;
            }

            var waited = Stopwatch.StartNew();
            while (waited.Elapsed < PortWait)
            {
                try
                {
                    using var probe = new TcpClient();
                    await probe.ConnectAsync(IPAddress.Loopback, serverPort);
                    return true;
                }
                catch (SocketException)
                {
                    await Task.Delay(100);
                }
            }
            module.Logger.LogMessage($"fendazalocalserver did not open port {serverPort}");
            return false;
        }

        private void StopLocalServer()
        {
            try
            {
                localServer?.Kill(entireProcessTree: true);
                localServer?.WaitForExit();
            }
            catch (Exception ex)
            {
                module.Logger.LogError(ex);
            }
            localServer?.Dispose();
            localServer = null;
        }

        public void Disconnect(bool showToast)
        {
            StopLocalServer();
            SetProxyMode(false, false);
            ProxyEnabled = false;
            connectionListener?.Invoke(false);
            if (showToast)
                ShowToast("Disconnected", 1);
        }

        public void OnExit()
        {
            Disconnect(false);
        }

        public void TraceRoute(Action onCompleted)
        {
            internetChecker.TraceRoute(serverIp, onCompleted);
        }

        // While connected a toggle applies at once; when off, Connect applies it.
        public void OnSystemProxySettingChanged(Settings settings)
        {
            if (ProxyEnabled)
                ApplyProxyMode(settings);
        }

        public void OnPacProxySettingChanged(Settings settings)
        {
            if (ProxyEnabled)
                ApplyProxyMode(settings);
        }

        // The system proxy takes precedence over the PAC file, and only when the key allows it.
        private void ApplyProxyMode(Settings settings)
        {
            bool systemProxy = settings.SetSystemProxy && AllowSystemProxy;
            SetProxyMode(systemProxy, !systemProxy && settings.SetPacProxy);
        }

        // Changes only the modes that differ from those applied, on the running server's port.
        private void SetProxyMode(bool systemProxy, bool pacProxy)
        {
            if (systemProxyApplied != systemProxy)
                module.SystemSettingsManager.SetSystemProxy(systemProxy, serverPort);
            if (pacProxyApplied != pacProxy)
                module.SystemSettingsManager.SetPacProxy(pacProxy, serverPort);
            systemProxyApplied = systemProxy;
            pacProxyApplied = pacProxy;
        }

        private void ShowToast(string key, int status)
        {
            UiCallbacks.ShowToast(module.Localizer.GetLocalizedString(key), status);
        }
    }
}
