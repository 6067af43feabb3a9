using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using ServiceHost;
using velrevia.Core.di;

// FpsComponent.FpsModule and FENDAZA_API_URL are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace velrevia.Core.Tests
{
    /// <summary>
    /// Builds FpsModule as App.OnStartup does, with the real FileLogger and recording fakes of
    /// what the app hands in, all files kept in a fresh temporary folder. FENDAZA_API_URL points at
    /// a loopback address that refuses, until StartServiceHost points it at the stand-in.
    /// </summary>
    public sealed class TestModule : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("fendaza-tests-").FullName;
        public FakeFileManager Files { get; }
        public FakeSystemSettings SystemSettings { get; } = new();
        public FileLogger Logger { get; }
        public string ApiData => Path.Combine(Folder, "api");
        private WebApplication? serviceHost;

        public TestModule()
        {
            Files = new FakeFileManager(Folder);
            Logger = new FileLogger(Files);
            FpsComponent.FpsModule = new FpsModule(Files, SystemSettings, Logger, new KeyLocalizer());
            Environment.SetEnvironmentVariable("FENDAZA_API_URL", RefusingAddress());
            Directory.CreateDirectory(Path.Combine(ApiData, "keys"));
        }

        // Starts stubs/ServiceHost on a free loopback port with its data in ApiData, and gives its address.
        public string StartServiceHost()
        {
            serviceHost = ServiceHostApp.Start(ApiData);
            string address = serviceHost.Urls.First();
            Environment.SetEnvironmentVariable("FENDAZA_API_URL", address);
            return address;
        }

        // A loopback port that was free a moment ago, so nothing answers on it.
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string RefusingAddress() => $"http://127.0.0.1:{FreePort()}";

        public string Log => Logger.LoadLogFile();

        public void Dispose()
        {
            serviceHost?.DisposeAsync().AsTask().Wait();
            Directory.Delete(Folder, recursive: true);
        }
    }

    public class FakeFileManager(string folder) : IFileManager
    {
        public List<string> Opened { get; } = new();

        public void OpenInEditor(string path) => Opened.Add(path);

        // The local server is the stand-in's build output, copied beside the tests.
        public string ProvidePath(string filename) => filename == "fendazalocalserver.exe"
            ? Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? filename : "fendazalocalserver")
            : Path.Combine(folder, filename);
    }

    public class FakeSystemSettings : ISystemSettingsManager
    {
        public List<string> Calls { get; } = new();

        public void SetSystemProxy(bool enable, int port) => Calls.Add($"system {enable} {port}");
        public void SetPacProxy(bool enable, int port) => Calls.Add($"pac {enable} {port}");
        public void SetStartup(bool enable) => Calls.Add($"startup {enable}");
    }

    // Records the toasts the tray window would show.
    public class RecordingUi : IUiCallbacks
    {
        public List<(string Message, int Status)> Toasts { get; } = new();
        public void ShowToast(string message, int status) => Toasts.Add((message, status));
        public void OnSettingsSaved() { }
    }

    // The key stands for its text, so a test reads which message was shown.
    public class KeyLocalizer : ILocalizer
    {
        public string GetLocalizedString(string key) => key;
    }
}
