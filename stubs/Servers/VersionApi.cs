// Stands in for the update server (Services/AppUpdateService.cs, AppConfig.UpdateEndpoint):
//   GET /api/v5/version/money_calendar:windows   the newest release with its package
//   GET /downloads/{file}                        the package
// The releases are data/releases/*.json, each an AppUpdate without packages. The newest gets one
// package: a zip built in memory at start holding a placeholder installer (.exe), with its size, its
// SHA-256 and a URL back to this server.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Servers;

static class VersionApi
{
    private const string Product = "money_calendar:windows";

    public static void Map(WebApplication app, string folder)
    {
        var newest = Directory.GetFiles(folder, "*.json")
            .Select(file => JsonNode.Parse(File.ReadAllText(file))!.AsObject())
            .MaxBy(release => Version.Parse((string)release["name"]!))!;
        var version = (string)newest["name"]!;
        var fileName = $"MoneyCalendar-{version}.zip";
        var package = BuildPackage(version);
        var hash = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();

        app.MapGet("/api/v5/version/{product}", (string product, HttpRequest request) =>
        {
            if (product != Product)
                return Results.Json(new { success = false, error = "NOT_FOUND", data = (object?)null });
            var release = newest.DeepClone().AsObject();
            release["packages"] = new JsonArray(new JsonObject
            {
                ["name"] = fileName,
                ["url"] = $"{request.Scheme}://{request.Host}/downloads/{fileName}",
                ["release_date"] = newest["release_date"]?.DeepClone(),
                ["file_size"] = package.Length,
                ["changelog_url"] = newest["changelog_url"]?.DeepClone(),
                ["file_hash"] = hash,
            });
            return Results.Json(new { success = true, error = (string?)null, data = release });
        });

        app.MapGet("/downloads/{file}", (string file) =>
            file == fileName ? Results.File(package, "application/zip", fileName) : Results.NotFound());
    }

    private static byte[] BuildPackage(string version)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry($"MoneyCalendarSetup-{version}.exe").Open()))
            writer.Write($"Placeholder installer of Money Calendar {version}, served by the stand-in update server.");
        return stream.ToArray();
    }
}
