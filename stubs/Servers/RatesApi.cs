// Stands in for the exchange-rates API (Services/ExchangeRateNetworkService.cs, base
// AppConfig.RatesApiBase = http://HOST/v1/{any app id}):
//   GET {base}/currency/                                 the currency list
//   GET {base}/rates/{CODE}/{yyyyMMdd from}/{yyyyMMdd to}   the rate per 1 USD of each day of the range
// The rates come from data/rates.json, a rate per 1 USD at a few dates for each currency. Each day
// takes the last known rate at or before it; days before a currency's first rate have none.
using System.Globalization;
using System.Text.Json;

namespace Servers;

static class RatesApi
{
    sealed record Currency(int Id, string Code, string Name, string Symbol);

    sealed record RatesFile(List<Currency> Currencies, Dictionary<string, Dictionary<string, double>> Rates);

    public static void Map(WebApplication app, string file)
    {
        var data = JsonSerializer.Deserialize<RatesFile>(File.ReadAllText(file), JsonSerializerOptions.Web)!;
        var rates = data.Rates.ToDictionary(
            pair => pair.Key,
            pair => pair.Value
                .Select(rate => (Date: DateOnly.ParseExact(rate.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture), Rate: rate.Value))
                .OrderBy(rate => rate.Date)
                .ToList(),
            StringComparer.OrdinalIgnoreCase);

        app.MapGet("/v1/{appId}/currency", () =>
            Results.Json(new { success = true, error = (string?)null, data = data.Currencies }));

        app.MapGet("/v1/{appId}/rates/{code}/{from}/{to}", (string code, string from, string to) =>
        {
            if (!rates.TryGetValue(code, out var known))
                return Results.Json(new { success = false, error = "NOT_FOUND", data = (object?)null });
            if (!DateOnly.TryParseExact(from, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first)
                || !DateOnly.TryParseExact(to, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var last))
                return Results.Json(new { success = false, error = "BAD_DATE", data = (object?)null });

            var days = new List<object>();
            for (var day = first; day <= last; day = day.AddDays(1))
            {
                var index = known.FindLastIndex(rate => rate.Date <= day);
                if (index >= 0)
                    days.Add(new { date_time = day.Year * 10000 + day.Month * 100 + day.Day, rate = known[index].Rate });
            }
            return Results.Json(new { success = true, error = (string?)null, data = days });
        });
    }
}
