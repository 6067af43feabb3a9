using velrevia.Core.di;

// FpsComponent.FpsModule and FENDAZA_API_URL are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace velrevia.Core.Tests
{
    /// <summary>
    /// Builds FpsModule as App.OnStartup does, with the real FileLogger and recording fakes of
    /// what the app hands in, all files kept in a fresh temporary folder.
    /// </summary>
    public sealed class TestModule : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("fendaza-tests-").FullName;
        public FakeFileManager Files { get; }
        public FakeSystemSettings SystemSettings { get; } = new();
        public FileLogger Logger { get; }

        public TestModule()
        {
            Files = new FakeFileManager(Folder);
            Logger = new FileLogger(Files);
            FpsComponent.FpsModule = new FpsModule(Files, SystemSettings, Logger, new KeyLocalizer());
        }

        public string Log => Logger.LoadLogFile();

        public void Dispose() => Directory.Delete(Folder, recursive: true);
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

    // The key stands for its text, so a test reads which message was shown.
    public class KeyLocalizer : ILocalizer
    {
        public string GetLocalizedString(string key) => key;
    }
}
