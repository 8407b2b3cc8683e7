// Stands in for the licence server (Licensing/ISV.cs LicenseManager, base AppConfig.LicenseApiBaseUrl):
//   POST /api/v4/activate, GET /api/v4/activation/{id}/info, GET /api/v4/activation/{id}/state,
//   POST /api/v4/deactivate.
// It refuses every call: no key is ever found, so the program stays free.
namespace Servers;

static class LicenseApi
{
    public static void Map(WebApplication app)
    {
        var refused = new { success = false, error = "NOT_FOUND", data = (object?)null };
        app.MapPost("/api/v4/activate", () => Results.Json(refused));
        app.MapGet("/api/v4/activation/{id}/info", () => Results.Json(refused));
        app.MapGet("/api/v4/activation/{id}/state", () => Results.Json(refused));
        app.MapPost("/api/v4/deactivate", () => Results.Json(refused));
    }
}
