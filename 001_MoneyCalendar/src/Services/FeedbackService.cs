using System.Net.Http;
using System.Text;
using System.Text.Json;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Services;

/// <summary>
/// Posts a feedback report as JSON to the feedback endpoint, as CrashReportService posts crash
/// reports, but waits for the answer so the window can tell whether it arrived.
/// </summary>
public static class FeedbackService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// False when the server cannot be reached or answers with an error status; never throws.
    /// </summary>
    public static async Task<bool> SendAsync(FeedbackReport report)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(report),
                Encoding.UTF8,
                "application/json");

            using var response = await Http.PostAsync(AppConfig.Shared.FeedbackEndpoint, content);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
