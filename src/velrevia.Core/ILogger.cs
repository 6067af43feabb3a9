namespace velrevia.Core
{
    public interface ILogger
    {
        string LogFilePath { get; }
        void LogError(Exception ex);
        void LogMessage(string message);
        string LoadLogFile(int maxLines = 1000);
        void OpenLogFile(Action<string> onError);
        void SetInterceptor(Action? interceptor);
    }
}
