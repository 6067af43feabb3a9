namespace velrevia.Core.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Save_ThenLoad_GivesEveryValueBack()
        {
            using var module = new TestModule();
            new Settings
            {
                CredentialsLink = "https://service.example/keys/abc", Port = 2080, SetSystemProxy = true,
                SetPacProxy = true, Autostart = true, AutoConnect = true, Language = "pl"
            }.Save();

            var loaded = Settings.Load();

            Assert.Equal(("https://service.example/keys/abc", 2080, true, true, true, true, "pl"),
                (loaded.CredentialsLink, loaded.Port, loaded.SetSystemProxy, loaded.SetPacProxy,
                 loaded.Autostart, loaded.AutoConnect, loaded.Language));
        }

        [Fact]
        public void Load_GivesTheDefaults_WhenTheFileIsMissingOrUnreadable()
        {
            using var module = new TestModule();
            var missing = Settings.Load();
            File.WriteAllText(module.Files.ProvidePath("settings.json"), "{ not json");
            var unreadable = Settings.Load();

            foreach (var settings in new[] { missing, unreadable })
                Assert.Equal(("", 10809, false, false, false, false, "auto"),
                    (settings.CredentialsLink, settings.Port, settings.SetSystemProxy, settings.SetPacProxy,
                     settings.Autostart, settings.AutoConnect, settings.Language));
            Assert.Contains("Settings.Load", module.Log);
        }
    }
}
