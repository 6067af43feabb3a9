namespace velrevia.Core
{
    public class Updater
    {
        // Sent as appBuild in the user agent; the backend compares it with its latest build.
        public const int CurrentBuildNumber = 19;
        public const string CurrentBuildVersion = "4.7.17";
    }
}
