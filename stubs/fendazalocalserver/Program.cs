// Stand-in for fendazalocalserver.exe, the local proxy server, a separate program that can't be had
// here. The real one tunnels through the server named in its config; this one reads the config and
// relays directly. Listens on 127.0.0.1 only.
//   fendazalocalserver --config <file> --port <n>
//   CONNECT host:port  relays to that host (502 when it can't connect)
//   GET /fps.pac       a PAC script that sends traffic to PROXY 127.0.0.1:<n>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

string configPath = args[Array.IndexOf(args, "--config") + 1];
string serverIp = JsonDocument.Parse(File.ReadAllText(configPath)).RootElement.GetProperty("ip").GetString()!;
int port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"fendazalocalserver on 127.0.0.1:{port}, key of server {serverIp} from {configPath}; relaying directly");
while (true)
    _ = Serve(await listener.AcceptTcpClientAsync(), port);

static async Task Serve(TcpClient client, int port)
{
    using (client)
    {
        try
        {
            var stream = client.GetStream();
            string[] request = (await ReadRequestLine(stream)).Split(' ');
            if (request[0] == "CONNECT")
            {
                var target = request[1].Split(':');
                using var upstream = new TcpClient();
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await upstream.ConnectAsync(target[0], int.Parse(target[1]), timeout.Token);
                }
                catch (Exception)
                {
                    await Answer(stream, "502 Bad Gateway", "");
                    return;
                }
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                var remote = upstream.GetStream();
                await Task.WhenAny(stream.CopyToAsync(remote), remote.CopyToAsync(stream));
            }
            else if (request[0] == "GET" && request[1].TrimEnd('/') == "/fps.pac")
            {
                await Answer(stream, "200 OK",
                    $"function FindProxyForURL(url, host) {{ return \"PROXY 127.0.0.1:{port}\"; }}\n",
                    "application/x-ns-proxy-autoconfig");
            }
            else
            {
                await Answer(stream, "404 Not Found", "");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }
}

// Reads the request head up to its blank line and gives back the first line.
static async Task<string> ReadRequestLine(NetworkStream stream)
{
    var head = new StringBuilder();
    var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
        head.Append((char)one[0]);
    return head.ToString().Split("\r\n")[0];
}

static async Task Answer(NetworkStream stream, string status, string body, string type = "text/plain")
{
    await stream.WriteAsync(Encoding.ASCII.GetBytes(
        $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
}
