using velrevia.Core.di;

namespace fendazaservice;

public static class SupportMessages
{
    // Messages whose text asks the user to contact support; a click on their toast opens it.
    private static readonly string[] SupportKeys = { "KeyRejected", "ConnectionFailed" };

    public static bool CallsSupport(string message) =>
        SupportKeys.Any(key => FpsComponent.FpsModule.Localizer.GetLocalizedString(key) == message);
}
