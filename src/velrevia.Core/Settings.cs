using Newtonsoft.Json;
using velrevia.Core.di;

namespace velrevia.Core
{
    public class Settings
    {
        private const string FileName = "settings.json";

        public string CredentialsLink { get; set; } = "";
        public int Port { get; set; } = 10809;
        public bool SetSystemProxy { get; set; }
        public bool SetPacProxy { get; set; }
        public bool Autostart { get; set; }
        public bool AutoConnect { get; set; }
        public string Language { get; set; } = "auto";

        // A missing file gives the defaults; an unreadable one is logged and gives the defaults too.
        public static Settings Load()
        {
            string path = FpsComponent.FpsModule.FileManager.ProvidePath(FileName);
            if (!File.Exists(path))
                return new Settings();
            try
            {
                return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path)) ?? new Settings();
            }
            catch (Exception ex)
            {
                FpsComponent.FpsModule.Logger.LogError(ex);
                return new Settings();
            }
        }

        public void Save()
        {
            File.WriteAllText(FpsComponent.FpsModule.FileManager.ProvidePath(FileName),
                JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
