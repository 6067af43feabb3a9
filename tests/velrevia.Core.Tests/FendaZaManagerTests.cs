using System.Net.Sockets;

namespace velrevia.Core.Tests
{
    public class FendaZaManagerTests
    {
        private readonly RecordingUi ui = new();
        private readonly List<bool> connections = new();

        // Saves settings for a key served by ServiceHost and gives a manager as the tray window makes it.
        private FendaZaManager ManagerFor(TestModule module, string key, string? keyJson, Settings settings)
        {
            if (keyJson != null)
                File.WriteAllText(Path.Combine(module.ApiData, "keys", key + ".json"), keyJson);
            settings.CredentialsLink = $"{module.StartServiceHost()}/keys/{key}";
            settings.Port = TestModule.FreePort();
            settings.Save();
            var manager = new FendaZaManager(ui);
            manager.SetConnectionListener(connections.Add);
            return manager;
        }

        private static bool Answers(int port)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public async Task Connect_StartsTheLocalServer_AppliesTheMode_AndReportsTheFailedCheck()
        {
            using var module = new TestModule();
            var settings = new Settings { SetSystemProxy = true };
            var manager = ManagerFor(module, "abc", "{\"ip\":\"server\"}", settings);
            try
            {
                await manager.Connect();

                Assert.True(manager.ProxyEnabled);
                Assert.Equal(new[] { true }, connections);
                using var http = new HttpClient();
                Assert.Contains($"PROXY 127.0.0.1:{settings.Port}",
                    await http.GetStringAsync($"http://127.0.0.1:{settings.Port}/fps.pac"));
                Assert.Equal(new[] { $"system True {settings.Port}" }, module.SystemSettings.Calls);
                // Nothing outside this machine answers, so the check through the proxy fails.
                Assert.Equal(new[] { ("Connected", 1), ("ConnectionFailed", 2) }, ui.Toasts);
                Assert.Equal("ip=server result=unavailable",
                    File.ReadAllText(Path.Combine(module.ApiData, "server-errors.log")).Trim());
            }
            finally
            {
                manager.OnExit();
            }
        }

        [Fact]
        public async Task Disconnect_StopsTheLocalServer_AndUndoesTheMode()
        {
            using var module = new TestModule();
            var settings = new Settings { SetPacProxy = true };
            var manager = ManagerFor(module, "abc", "{\"ip\":\"server\"}", settings);
            await manager.Connect();

            manager.Disconnect(true);

            Assert.False(manager.ProxyEnabled);
            Assert.False(Answers(settings.Port));
            Assert.Equal(new[] { $"pac True {settings.Port}", $"pac False {settings.Port}" }, module.SystemSettings.Calls);
            Assert.Equal(new[] { true, false }, connections);
            Assert.Equal(("Disconnected", 1), ui.Toasts.Last());
        }

        [Fact]
        public async Task AnUnknownKey_IsRejected_AndNothingStarts()
        {
            using var module = new TestModule();
            var settings = new Settings();
            var manager = ManagerFor(module, "unknown", null, settings);

            await manager.Connect();

            Assert.False(manager.ProxyEnabled);
            Assert.Equal(new[] { ("KeyRejected", 3) }, ui.Toasts);
            Assert.False(File.Exists(module.Files.ProvidePath("fendazalocalserver.json")));
            Assert.False(Answers(settings.Port));
        }

        [Fact]
        public async Task AKeyThatForbidsTheSystemProxy_KeepsItOff()
        {
            using var module = new TestModule();
            var manager = ManagerFor(module, "abc", "{\"ip\":\"server\",\"allowSystemProxy\":false}",
                new Settings { SetSystemProxy = true });
            try
            {
                await manager.Connect();

                Assert.True(manager.ProxyEnabled);
                Assert.False(manager.AllowSystemProxy);
                Assert.Empty(module.SystemSettings.Calls);
            }
            finally
            {
                manager.OnExit();
            }
        }

        [Fact]
        public async Task AToggle_AppliesAtOnceWhileConnected_AndWaitsForConnectWhenOff()
        {
            using var module = new TestModule();
            var settings = new Settings { SetPacProxy = true };
            var manager = ManagerFor(module, "abc", "{\"ip\":\"server\"}", settings);
            var toSystem = new Settings { SetSystemProxy = true, Port = settings.Port + 1 };

            manager.OnSystemProxySettingChanged(toSystem);
            Assert.Empty(module.SystemSettings.Calls);

            await manager.Connect();
            try
            {
                manager.OnSystemProxySettingChanged(toSystem);
                manager.OnPacProxySettingChanged(new Settings());

                Assert.Equal(new[]
                {
                    $"pac True {settings.Port}", $"system True {settings.Port}", $"pac False {settings.Port}",
                    $"system False {settings.Port}"
                }, module.SystemSettings.Calls);
            }
            finally
            {
                manager.OnExit();
            }
        }
    }
}
