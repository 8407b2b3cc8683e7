using Microsoft.Win32;
using Money_Calendar.Data;
using Money_Calendar.Licensing;
using Money_Calendar.Models;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Money_Calendar.Services;

/// <summary>
/// Wires the app's unhandled-exception hooks and uploads crash reports to
/// the v4 endpoint at /api/v4/crashes (POST). Requests are fire-and-forget;
/// only the AppDomain handler waits, for a bounded time, so the report can
/// be sent before the host terminates.
/// </summary>
public static class CrashReportService
{
    private static string CrashEndpoint => AppConfig.Shared.CrashEndpoint;
    private const string ProductCodeName = "money_calendar:windows";
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The long client timeout is the overall cap; the AppDomain handler waits only SendTimeout,
    /// leaving a post unfinished when it exits.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(100),
    };

    public static void Register(Application application)
    {
        // Cleared first so calling Register more than once does not stack User-Agent values.
        Http.DefaultRequestHeaders.UserAgent.Clear();
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"Money Calendar v.{ProductInfo.AppVersion} ({ProductCodeName})");

        application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>
    /// Ships a handled exception (e.g. a failed load) to the crash endpoint
    /// without terminating the app. Fire-and-forget, same as the unhandlers.
    /// </summary>
    public static void Report(Exception exception, string source = "task")
        => SendAsync(Build(exception, source));

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            SendAsync(Build(e.Exception, "dispatcher"));
        }
        catch
        {
            // A report that cannot be built must not keep the error from being marked handled.
        }
        // Marks the exception handled so WPF keeps the app running after a dispatcher error.
        e.Handled = true;
    }

    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is not Exception exception) return;
        try
        {
            // The process ends after this handler returns, so waiting briefly lets the upload
            // leave; an overrun is simply abandoned.
            SendAsync(Build(exception, "appdomain")).Wait(SendTimeout);
        }
        catch
        {
            // Never let reporting escalate failure.
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Each flattened inner exception becomes its own report.
        try
        {
            foreach (Exception inner in e.Exception.Flatten().InnerExceptions)
                SendAsync(Build(inner, "task"));
        }
        catch
        {
            // A report that cannot be built must not keep the error from being marked observed.
        }
        // Marked observed so the unobserved exception does not escalate further.
        e.SetObserved();
    }

    /// <summary>
    /// Called on the failing thread, so a throw from the license lookup or registry read propagates
    /// to the handler, which catches it.
    /// </summary>
    private static CrashReport Build(Exception exception, string source) => new()
    {
        ProductCodeName = ProductCodeName,
        AppVersion = ProductInfo.AppVersion,
        AppLanguage = CultureInfo.CurrentCulture.Name,
        ActivationId = LicenseManager.Instance().GetActivationId().ToString(),
        OsInfo = GetWindowsVersion(),
        ReportMessage = exception.Message,
        CrashDump = CrashReport.BuildDump(exception),
        AddInfo = $"[{source}]",
    };

    private static async Task SendAsync(CrashReport report)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(report),
                Encoding.UTF8,
                "application/json");

            using HttpResponseMessage response = await Http.PostAsync(CrashEndpoint, content);
        }
        catch
        {
            // Crash reporting is best-effort; never throw from here.
        }
    }

    private static string GetWindowsVersion()
    {
        try
        {
            // Joins CurrentVersion, CurrentBuild and UBR with dots; missing values give empty
            // segments.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is not null)
                return $"{key.GetValue("CurrentVersion")}.{key.GetValue("CurrentBuild")}.{key.GetValue("UBR")}";
        }
        catch
        {
            // Fall through to default.
        }

        // Returned when the key is absent or cannot be read.
        return "0.0.0.0";
    }
}
