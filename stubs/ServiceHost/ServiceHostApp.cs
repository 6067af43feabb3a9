// Stand-in for the service API, which can't be had here. Listens on 127.0.0.1 only.
//   GET  /keys/{key}                   the file keys/<key>.json of the data folder, 404 when there is none
//   POST /api/server-error             records {"ip","result"}: a line in server-errors.log and on the console
//   GET  /api/update                   compares appBuild in the User-Agent with the number in latest-build
//   GET  /download/fendazaservice.zip  serves fendazaservice.zip of the data folder
// Command line: ServiceHost [--port 5080] [data folder, by default ./data, which dotnet run takes from
// this project's folder]; tests call Start in-process.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ServiceHost
{
    public static class ServiceHostApp
    {
        public static async Task Main(string[] args)
        {
            int port = 5080;
            string dataFolder = "data";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[++i]);
                else
                    dataFolder = args[i];
            }
            await using var app = Start(dataFolder, port);
            Console.WriteLine($"ServiceHost on {app.Urls.First()}, data in {Path.GetFullPath(dataFolder)}");
            await app.WaitForShutdownAsync();
        }

        // Port 0 takes a free port; app.Urls tells which.
        public static WebApplication Start(string dataFolder, int port = 0)
        {
            dataFolder = Path.GetFullPath(dataFolder);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();

            app.MapGet("/keys/{key}", (string key) =>
            {
                string file = Path.Combine(dataFolder, "keys", key + ".json");
                return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
            });

            app.MapPost("/api/server-error", async (HttpRequest request) =>
            {
                var report = (await JsonDocument.ParseAsync(request.Body)).RootElement;
                string line = $"ip={report.GetProperty("ip")} result={report.GetProperty("result")}";
                File.AppendAllText(Path.Combine(dataFolder, "server-errors.log"), line + Environment.NewLine);
                Console.WriteLine($"server-error: {line}");
                return Results.Ok();
            });

            app.MapGet("/api/update", (HttpRequest request) =>
            {
                var appBuild = Regex.Match(request.Headers.UserAgent.ToString(), @"appBuild=(\d+)");
                if (!appBuild.Success)
                    return Results.BadRequest();
                int latest = int.Parse(File.ReadAllText(Path.Combine(dataFolder, "latest-build")));
                return Results.Json(new
                {
                    updateAvailable = latest > int.Parse(appBuild.Groups[1].Value),
                    url = $"{request.Scheme}://{request.Host}/download/fendazaservice.zip"
                });
            });

            app.MapGet("/download/fendazaservice.zip", () =>
            {
                string file = Path.Combine(dataFolder, "fendazaservice.zip");
                return File.Exists(file) ? Results.File(file, "application/zip") : Results.NotFound();
            });

            app.Start();
            return app;
        }
    }
}
