using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace velrevia.Core
{
    /// <summary>
    /// Single source of truth for the user-agent string the client sends to
    /// the service API. Composed once, used by both /keys/ and /api/server-error
    /// requests, so the backend sees consistent device identification everywhere.
    ///
    /// Format:
    ///   appName=fendazaservice;osName=Windows;appBuild=19;appVersion=4.7.17;osVersion=10.0.22621;arch=x86_64;lang=en
    ///
    /// appBuild is a monotonically increasing integer (update-check key).
    /// appVersion is the human-readable semver (Updater.CurrentBuildVersion) string.
    /// </summary>
    public static class AppVersion
    {
        /// <summary>API update-check key — backend decides if an update is available.</summary>
        public static int BuildNumber => Updater.CurrentBuildNumber;

        /// <summary>Human-readable build version — sent as appVersion.</summary>
        public static string BuildVersion => Updater.CurrentBuildVersion;

        public static string OsType => "Windows";

        public static string OsVersionNumber
        {
            get
            {
                var v = Environment.OSVersion.Version;
                // Only three components are sent, so a version like 10.0.22621.0 becomes
                // 10.0.22621; the revision is dropped.
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>
        /// Any architecture not listed (for example a future or emulated one) is reported as
        /// "unknown" rather than throwing, so the user agent can always be built.
        /// </summary>
        public static string Architecture => RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64   => "x86_64",
            System.Runtime.InteropServices.Architecture.X86   => "x86",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.Arm   => "arm",
            _ => "unknown",
        };

        /// <summary>
        /// Two-letter code from the UI culture, such as "en"; the invariant culture gives "iv".
        /// </summary>
        public static string UserLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        /// <summary>
        /// Recomputed on every read, so a culture or version change shows up in the next request.
        /// Values are not escaped; a ';' or '=' inside any field would break the key=value parsing.
        /// </summary>
        public static string UserAgent =>
            $"appName=fendazaservice" +
            $";osName={OsType}" +
            $";appBuild={BuildNumber}" +
            $";appVersion={BuildVersion}" +
            $";osVersion={OsVersionNumber}" +
            $";arch={Architecture}" +
            $";lang={UserLanguage}";

        /// <summary>
        /// Human-readable version string, same as <see cref="BuildVersion"/>.
        /// </summary>
        public static string DisplayVersion => BuildVersion;
    }
}
