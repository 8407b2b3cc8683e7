/*
 * Launches the servers project as a child dotnet process on a free loopback port and waits until
 * it answers. It then points LicenseManager and AppConfig at that base address, so every client
 * used by the fixture's tests reaches it. Dispose kills the process tree and removes the reports
 * folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Money_Calendar.Data;
using Money_Calendar.Licensing;

namespace Money_Calendar.Tests;

/// <summary>
/// Starts the stand-in servers (stubs/Servers, built before the tests) on a free port of 127.0.0.1
/// and points the program's clients at them; the posted reports go to a temp folder.
/// </summary>
public sealed class StandInServers : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }
    /// <summary>
    /// This folder has a GUID name and is handed to the server as --reports, so each fixture reads
    /// only the reports its own tests posted.
    /// </summary>
    public string ReportsFolder { get; } = Path.Combine(Path.GetTempPath(), "MoneyCalendarTests", Guid.NewGuid().ToString("N"));

    public StandInServers()
    {
        // The server DLL's path is taken from the assembly metadata entry keyed StandInServers.
        // Single throws if that entry is absent or repeated.
        var serverDll = typeof(StandInServers).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "StandInServers").Value!;
        BaseUrl = $"http://127.0.0.1:{FreePort()}";

        // The host named in DOTNET_HOST_PATH is used when that variable is set; otherwise dotnet
        // is found through PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each item as a single argument, so a temp path containing spaces
        // reaches the server intact.
        foreach (var arg in new[] { serverDll, "--urls", BaseUrl, "--reports", ReportsFolder })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Both redirected streams are drained asynchronously, so the child never stalls on a full
        // pipe. With no handler attached, the lines are dropped.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitUntilAnswering();

        // These are static or shared settings, and Dispose does not restore them, so they stay
        // pointed at this address for the rest of the test process.
        LicenseManager.ApiBaseUrl = BaseUrl;
        AppConfig.Shared.LicenseApiBaseUrl = BaseUrl;
        AppConfig.Shared.RatesApiBase = $"{BaseUrl}/v1/TEST";
        AppConfig.Shared.UpdateEndpoint = $"{BaseUrl}/api/v5/version/money_calendar:windows";
        AppConfig.Shared.CrashEndpoint = $"{BaseUrl}/api/v4/crashes";
        AppConfig.Shared.FeedbackEndpoint = $"{BaseUrl}/api/v4/feedback";
    }

    private static int FreePort()
    {
        // Port 0 makes the system choose a free port. It is read back and the listener is stopped,
        // which frees the port for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void WaitUntilAnswering()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls the currency endpoint for up to 30 seconds, with each request capped at 2 seconds.
        // A failed request is retried after 200 ms, and the loop ends early if the process exits.
        while (DateTime.UtcNow < deadline && !_process.HasExited)
        {
            try
            {
                http.GetStringAsync($"{BaseUrl}/v1/TEST/currency/").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(200);
            }
        }
        // Reached when the deadline passes or the child process has exited without answering.
        throw new InvalidOperationException("The stand-in servers did not start.");
    }

    public void Dispose()
    {
        // Kill is skipped if the server already stopped. WaitForExit makes sure the process is
        // gone before the reports folder is removed.
        if (!_process.HasExited)
            _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        if (Directory.Exists(ReportsFolder))
            Directory.Delete(ReportsFolder, recursive: true);
    }
}
