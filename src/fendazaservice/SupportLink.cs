using System.Diagnostics;
using velrevia.Core;

namespace fendazaservice;

public static class SupportLink
{
    private const string SupportUrl = "https://service-host.example/support";

    // Opens the service's support page in the default browser.
    public static void Open(ILogger? logger)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = SupportUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            logger?.LogError(ex);
        }
    }
}
