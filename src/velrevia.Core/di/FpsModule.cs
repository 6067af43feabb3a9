namespace velrevia.Core.di
{
    public class FpsModule
    {
        public IFileManager FileManager { get; }
        public ISystemSettingsManager SystemSettingsManager { get; }
        public ILogger Logger { get; }
        public ILocalizer Localizer { get; }

        public FpsModule(IFileManager fileManager, ISystemSettingsManager systemSettingsManager, ILogger logger,
            ILocalizer localizer)
        {
            FileManager = fileManager;
            SystemSettingsManager = systemSettingsManager;
            Logger = logger;
            Localizer = localizer;
        }
    }
}
