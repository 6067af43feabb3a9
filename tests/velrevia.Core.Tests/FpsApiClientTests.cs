namespace velrevia.Core.Tests
{
    public class FpsApiClientTests
    {
        [Fact]
        public async Task GetWithFallbackAsync_MovesPastARefusingAddress_ToOneThatAnswers()
        {
            using var module = new TestModule();
            File.WriteAllText(Path.Combine(module.ApiData, "keys", "abc.json"), "{\"ip\":\"server\"}");
            string refusing = TestModule.RefusingAddress();
            string serviceHost = module.StartServiceHost();
            Environment.SetEnvironmentVariable("FENDAZA_API_URL", $"{refusing};{serviceHost}/");

            using var response = await FpsApiClient.GetWithFallbackAsync("/keys/abc", 5);

            Assert.Equal("{\"ip\":\"server\"}", await response!.Content.ReadAsStringAsync());
            Assert.Contains($"Request to {refusing} failed", module.Log);
        }

        [Fact]
        public async Task GetWithFallbackAsync_ReturnsAClientErrorAtOnce_AndNullWhenNothingAnswers()
        {
            using var module = new TestModule();
            string refusing = TestModule.RefusingAddress();
            string serviceHost = module.StartServiceHost();
            Environment.SetEnvironmentVariable("FENDAZA_API_URL", $"{serviceHost};{refusing}");

            using var unknownKey = await FpsApiClient.GetWithFallbackAsync("/keys/unknown", 5);
            Assert.Equal(404, (int)unknownKey!.StatusCode);
            Assert.DoesNotContain($"Trying {refusing}", module.Log);

            Environment.SetEnvironmentVariable("FENDAZA_API_URL", refusing);
            Assert.Null(await FpsApiClient.GetWithFallbackAsync("/keys/unknown", 5));
        }

        [Fact]
        public async Task ReportConnectionAsync_ReachesTheServiceHostsRecord()
        {
            using var module = new TestModule();
            module.StartServiceHost();

            await FpsApiClient.ReportConnectionAsync("server", "unavailable");

            Assert.Equal("ip=server result=unavailable",
                File.ReadAllText(Path.Combine(module.ApiData, "server-errors.log")).Trim());
        }
    }
}
