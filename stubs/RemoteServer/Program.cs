// Stand-in for the remote server: it serves the locations of locations.json and appends each report to reports.log,
// both in the folder that --DataDir names (by default the working directory).
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RemoteServerStub
{
    public static class RemoteServer
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.Create(args);
            var dataDirectory = app.Configuration["DataDir"] ?? ".";

            app.MapGet("/locations/{id}", (string id) =>
            {
                var location = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDirectory, "locations.json"))).AsArray()
                    .FirstOrDefault(l => string.Equals((string)l["Id"], id, StringComparison.OrdinalIgnoreCase));
                return location == null ? Results.NotFound() : Results.Json(location);
            });

            app.MapPost("/locations/{id}/reports", async (string id, HttpRequest request) =>
            {
                var report = await new StreamReader(request.Body).ReadToEndAsync();
                await File.AppendAllTextAsync(Path.Combine(dataDirectory, "reports.log"), $"{DateTime.UtcNow:O} location {id}: {report}\n");
                return Results.Ok();
            });

            return app;
        }
    }
}
