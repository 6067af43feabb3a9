namespace velrevia.Core.Tests
{
    public class AppVersionTests
    {
        [Fact]
        public void UserAgent_CarriesTheUpdatersBuildNumberAndVersion()
        {
            var fields = AppVersion.UserAgent.Split(';');

            Assert.Equal("appName=fendazaservice", fields[0]);
            Assert.Contains($"appBuild={Updater.CurrentBuildNumber}", fields);
            Assert.Contains($"appVersion={Updater.CurrentBuildVersion}", fields);
        }
    }
}
