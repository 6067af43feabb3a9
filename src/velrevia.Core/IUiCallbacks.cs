namespace velrevia.Core
{
    public interface IUiCallbacks
    {
        // status: 1 info, 2 alert, 3 critical; the message is already localized.
        void ShowToast(string message, int status);
        void OnSettingsSaved();
    }
}
