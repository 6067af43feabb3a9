namespace velrevia.Core
{
    public interface IFileManager
    {
        void OpenInEditor(string path);
        string ProvidePath(string filename);
    }
}
