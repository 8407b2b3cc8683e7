using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;

namespace Money_Calendar.Services;

/// <summary>
/// Loads the currency list and daily exchange rates from the rates API.
/// Responses carry "success", "error" and "data" fields.
/// Downloaded rates are stored in the ExchangeRate table.
/// </summary>
public static class ExchangeRateNetworkService
{
    private static string ApiBase => AppConfig.Shared.RatesApiBase;
    private static readonly HttpClient Http = new();

    public static async Task<List<ApiCurrency>> FetchApiCurrenciesAsync()
    {
        // Network and JSON errors pass through as HttpRequestException or JsonException; only
        // API-level failures become InvalidOperationException.
        var response = await Http.GetFromJsonAsync<CurrencyListResponse>($"{ApiBase}/currency/");
        if (response is null || !response.Success)
            throw new InvalidOperationException(response?.Error ?? Resources.Error_ApiError);

        return response.Data;
    }

    /// <summary>
    /// Downloads daily exchange rates for given currency.
    /// Each rate from the API is inverted before it is stored in the ExchangeRate table.
    /// </summary>
    public static async Task<int> DownloadRatesAsync(string code, DateTime from, DateTime to)
    {
        // Checked here as well as in DownloadAllRatesAsync so a direct call is also gated.
        if (!FeatureAccessService.Shared.CanUse(ProFeature.ExchangeRateDownload))
            throw new InvalidOperationException(Resources.Error_RateDownloadProFeature);

        string fromStr = from.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string toStr = to.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        var response = await Http.GetFromJsonAsync<RatesResponse>($"{ApiBase}/rates/{code}/{fromStr}/{toStr}");
        if (response is null || !response.Success)
            throw new InvalidOperationException(response?.Error ?? Resources.Error_ApiError);

        int inserted = 0;
        foreach (ApiRate r in response.Data)
        {
            // A rate of zero would make 1.0 / Rate infinite.
            if (r.Rate <= 0) continue; // skip non-positive rates defensively

            // Inverted so the stored value is the base-to-currency rate; e.g. an API rate of 4 is
            // stored as 0.25.
            double baseToCurrency = 1.0 / r.Rate;

            // API date format: yyyyMMdd → convert to ISO yyyy-MM-dd.
            int ymd = r.DateTime;
            // Example: 20260730 gives year 2026, month 7, day 30, stored as "2026-07-30".
            int year = ymd / 10000;
            int month = (ymd / 100) % 100;
            int day = ymd % 100;
            string isoDate = $"{year:D4}-{month:D2}-{day:D2}";

            ExchangeRateRepository.Upsert(new DataExchangeRate
            {
                RateDate = isoDate,
                CurrencyCode = code,
                Rate = baseToCurrency,
            });
            // Counts every upserted row, including updates of existing dates.
            inserted++;
        }
        return inserted;
    }

    /// <summary>Downloads rates for every currency currently in DB except USD.</summary>
    public static async Task<int> DownloadAllRatesAsync(DateTime from, DateTime to)
    {
        if (!FeatureAccessService.Shared.CanUse(ProFeature.ExchangeRateDownload))
            throw new InvalidOperationException(Resources.Error_RateDownloadProFeature);

        int total = 0;
        foreach (DataCurrency cur in CurrencyRepository.LoadCurrencies())
        {
            // USD is skipped; it is treated as the base with no rate of its own.
            if (cur.Code == "USD") continue;
            // Sequential; the first failing currency throws and the rest are not fetched, while
            // rates stored before that point stay stored.
            total += await DownloadRatesAsync(cur.Code, from, to);
        }
        return total;
    }

    private sealed class CurrencyListResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public List<ApiCurrency> Data { get; set; } = [];
    }

    private sealed class ApiRate
    {
        /// <summary>
        /// The API sends the date as a yyyyMMdd integer under "date_time".
        /// </summary>
        [JsonPropertyName("date_time")] public int DateTime { get; set; }
        public double Rate { get; set; }
    }

    private sealed class RatesResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public List<ApiRate> Data { get; set; } = [];
    }
}
