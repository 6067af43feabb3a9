namespace velrevia.Core
{
    public interface ILocalizer
    {
        string GetLocalizedString(string key);
    }
}
