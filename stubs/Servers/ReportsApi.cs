// Stands in for the crash-report and feedback endpoints (Services/CrashReportService.cs,
// AppConfig.CrashEndpoint; Services/FeedbackService.cs, AppConfig.FeedbackEndpoint):
//   POST /api/v4/crashes, POST /api/v4/feedback
// Each posted report is stored as it came, one file each, in {reports}/crashes or {reports}/feedback,
// and answered {"success":true}.
namespace Servers;

static class ReportsApi
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapPost("/api/v4/crashes", (HttpRequest request) => Store(request, Path.Combine(folder, "crashes")));
        app.MapPost("/api/v4/feedback", (HttpRequest request) => Store(request, Path.Combine(folder, "feedback")));
    }

    private static async Task<IResult> Store(HttpRequest request, string folder)
    {
        using var reader = new StreamReader(request.Body);
        var report = await reader.ReadToEndAsync();
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json"), report);
        return Results.Json(new { success = true });
    }
}
