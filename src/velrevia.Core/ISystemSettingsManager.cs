namespace velrevia.Core
{
    public interface ISystemSettingsManager
    {
        void SetSystemProxy(bool enable, int port);
        void SetPacProxy(bool enable, int port);
        void SetStartup(bool enable);
    }
}
