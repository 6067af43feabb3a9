/*
 * Looks up localized text as a string resource of the current application, returning the key
 * itself when no such string exists.
 */
using velrevia.Core;

namespace fendazaservice.Windows
{
    public class Localizer : ILocalizer
    {
        public string GetLocalizedString(string key)
        {
            return System.Windows.Application.Current.TryFindResource(key) as string ?? key;
        }
    }
}
