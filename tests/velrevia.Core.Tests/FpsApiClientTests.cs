using System.Net;
using System.Net.Sockets;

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
        }

        [Fact]
        public async Task GetWithFallbackAsync_ReturnsAClientErrorAtOnce_AndNullWhenNothingAnswers()
        {
            using var module = new TestModule();
            string serviceHost = module.StartServiceHost();
            // A second address that would show a connection attempt as a pending one.
            var next = new TcpListener(IPAddress.Loopback, 0);
            next.Start();
            Environment.SetEnvironmentVariable("FENDAZA_API_URL", $"{serviceHost};http://{next.LocalEndpoint}");

            using var unknownKey = await FpsApiClient.GetWithFallbackAsync("/keys/unknown", 5);
            Assert.Equal(404, (int)unknownKey!.StatusCode);
            Assert.False(next.Pending());
            next.Stop();

            Environment.SetEnvironmentVariable("FENDAZA_API_URL", TestModule.RefusingAddress());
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
