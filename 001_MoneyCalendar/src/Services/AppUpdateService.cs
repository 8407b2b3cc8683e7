/*
 * Checks a configured endpoint for a newer app version, then downloads, verifies and unpacks its
 * installer and launches it. CheckAsync sends the current assembly version and returns the update
 * only when the server reports a strictly higher version with at least one package.
 * DownloadAndExtractInstallerAsync streams the first package's zip into a per-version temp folder,
 * reports progress, checks its SHA-256 when a usable hash is given, and extracts the single .exe,
 * whose path is then passed to StartInstaller. All requests share one HttpClient with a 20-second
 * timeout.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Services;

public static class AppUpdateService
{
    private static string VersionEndpoint => AppConfig.Shared.UpdateEndpoint;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    public static async Task<AppUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, VersionEndpoint);
        request.Headers.TryAddWithoutValidation("AppVersion", $"money_calendar:windows/{CurrentVersion}");
        using var response = await Http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var envelope = await JsonSerializer.DeserializeAsync<UpdateEnvelope>(stream, cancellationToken: cancellationToken);
        // Returns null when the reply reports failure, has no data, or carries a version string
        // that Version cannot parse.
        if (envelope?.Success != true || envelope.Data is null || !Version.TryParse(envelope.Data.Version, out var latest)) return null;
        return latest > CurrentVersion && envelope.Data.Packages.Count > 0 ? envelope.Data : null;
    }

    public static async Task<string> DownloadAndExtractInstallerAsync(AppUpdate update, IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        var package = update.Packages[0];
        if (!Uri.TryCreate(package.Url, UriKind.Absolute, out var packageUri)) throw new InvalidOperationException("The update package URL is invalid.");

        // Each version gets its own folder, and FileMode.Create below overwrites any earlier
        // archive there.
        var updateDirectory = Path.Combine(Path.GetTempPath(), "MoneyCalendar", "Updates", update.Version);
        Directory.CreateDirectory(updateDirectory);
        var archivePath = Path.Combine(updateDirectory, "update.zip");

        // The response and file are disposed before hashing and unzipping, so the archive is fully
        // written and no longer locked.
        using (var response = await Http.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // The total comes from Content-Length, else from the package's declared size if
            // positive; with neither, no progress is reported. E.g. 40960 of 81920 bytes reports
            // 0.5.
            var total = response.Content.Headers.ContentLength ?? (package.FileSize > 0 ? package.FileSize : null);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    if (total > 0) progress.Report(Math.Min(1, received / (double)total));
                }
            }
        }

        VerifySha256WhenProvided(archivePath, package.FileHash);

        using var archive = ZipFile.OpenRead(archivePath);
        var installerEntries = archive.Entries.Where(entry => string.Equals(Path.GetExtension(entry.Name), ".exe", StringComparison.OrdinalIgnoreCase)).ToList();
        // Zero or several .exe entries, matched case-insensitively anywhere in the archive, are
        // rejected.
        if (installerEntries.Count != 1) throw new InvalidDataException("The update archive must contain exactly one installer.");
        var extractedPath = Path.Combine(updateDirectory, Path.GetFileName(installerEntries[0].Name));
        installerEntries[0].ExtractToFile(extractedPath, overwrite: true);
        return extractedPath;
    }

    public static void StartInstaller(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }

    private static void VerifySha256WhenProvided(string filePath, string expectedHash)
    {
        // A hash that is not exactly 64 hex digits is ignored and the file passes unchecked; the
        // comparison ignores case because ToHexString returns uppercase.
        if (expectedHash.Length != 64 || expectedHash.Any(ch => !Uri.IsHexDigit(ch))) return;
        using var file = File.OpenRead(filePath);
        var actual = Convert.ToHexString(SHA256.HashData(file));
        if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded update failed its integrity check.");
    }

    private sealed class UpdateEnvelope
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("data")] public AppUpdate? Data { get; set; }
    }
}
