namespace velrevia.Core
{
    public interface IUpdaterCallback
    {
        void OnUpdateRequired();
        void OnUpdateNotRequired();
        void OnUpdateFailed();
        void OnDownloadProgress(long downloadedBytes, long totalBytes);
        void OnUpdateDownloaded();
        void OnUpdateSuccess();
    }
}
