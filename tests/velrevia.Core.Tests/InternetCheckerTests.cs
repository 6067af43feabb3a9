using System.Net;
using System.Net.Sockets;
using System.Text;

namespace velrevia.Core.Tests
{
    public class InternetCheckerTests
    {
        [Fact]
        public async Task IsInternetAvailableViaProxy_IsFalse_WhenTheProxyRefusesTheConnect()
        {
            using var module = new TestModule();
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var refusing = Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++) // once for each host the checker tries
                {
                    using var client = await proxy.AcceptTcpClientAsync();
                    await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\n\r\n"));
                }
            });

            var available = await new InternetChecker()
                .IsInternetAvailableViaProxy(new Settings { Port = ((IPEndPoint)proxy.LocalEndpoint).Port }, "server");

            await refusing;
            proxy.Stop();
            Assert.False(available);
        }

        [Fact]
        public void TraceRoute_OnAnInvalidTarget_LogsItAndCallsBack()
        {
            using var module = new TestModule();
            using var completed = new ManualResetEventSlim();

            new InternetChecker().TraceRoute("not a host!", completed.Set);

            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)));
            Assert.Contains("Invalid trace target: not a host!", module.Log);
        }
    }
}
