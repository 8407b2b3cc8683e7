// Stand-in for the outside servers of Money Calendar, for trying the program and for its tests on
// this machine: the licence API, the exchange-rates API, the update API, and the crash-report and
// feedback endpoints, all on one address. Start it with
//   dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5080 [--reports FOLDER]
// and point the program's config.json at it (LicenseApiBaseUrl, RatesApiBase, UpdateEndpoint,
// CrashEndpoint, FeedbackEndpoint). Posted reports go to FOLDER, by default a folder in the temp folder.
using Servers;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
var reportsFolder = app.Configuration["reports"] is { Length: > 0 } folder
    ? folder
    : Path.Combine(Path.GetTempPath(), "MoneyCalendarReports");

LicenseApi.Map(app);
RatesApi.Map(app, Path.Combine(dataFolder, "rates.json"));
VersionApi.Map(app, Path.Combine(dataFolder, "releases"));
ReportsApi.Map(app, reportsFolder);

app.Logger.LogInformation("Reports are stored in {Folder}", reportsFolder);
app.Run();
