/*
 * Tests the data layer on a fresh database for each test. It covers the schema and default seed
 * from the first connect, transactions with split items, recurring rules with their cached
 * occurrences, and balances and conversion built from exchange rates. Written data reaches the
 * amounts only after DataCenter loads it and AmountsStore is rebuilt from it, so those tests call
 * both, in that order.
 */
using System.Globalization;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class DataStoreTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void FirstConnectCreatesSchemaAndDefaultSeed()
    {
        // The test database is set up before the test body runs, so this checks what its first
        // connect left behind.
        Assert.True(File.Exists(SqliteDb.Shared.DbPath));
        Assert.Equal(2, AccountRepository.LoadAccounts().Count);
        Assert.Contains(CurrencyRepository.LoadCurrencies(), c => c.Code == "EUR");
        Assert.Equal(17, CategoryRepository.LoadCategories().Count);
        Assert.Equal(AccountRepository.LoadAccounts()[0].CurrencyCode, DataSettings.Shared.BaseCurrencyCode);

        // A second connect finds the categories and seeds nothing again.
        SqliteDb.Shared.Disconnect();
        SqliteDb.Shared.Connect();
        Assert.Equal(2, AccountRepository.LoadAccounts().Count);
    }

    [Fact]
    public void RegionCurrencyOutsideTheSeededOnesIsSeededWithTheAccounts()
    {
        var culture = CultureInfo.CurrentCulture;
        // The current culture picks the region currency, and ru-RU gives RUB, which lies outside
        // the seeded currencies, so it must be added along with the accounts.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
        try
        {
            // A second test database is made inside the try, so it seeds under the changed
            // culture; it is disposed before the finally block restores the culture.
            using var db = new TestDatabase();

            Assert.Equal("RUB", DataSettings.Shared.BaseCurrencyCode);
            Assert.Contains(CurrencyRepository.LoadCurrencies(), c => c.Code == "RUB");
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void TransactionWithSplitItemsReadsBack()
    {
        var account = AccountRepository.LoadAccounts()[0];
        var categories = CategoryRepository.LoadCategories();
        var id = TransactionRepository.InsertTransaction(new DataTransaction
        {
            Title = "Market", Type = TransactionType.Expense, State = TransactionState.Done,
            AccountId = account.Id, Amount = 30, DateTimeUnix = CalendarHelper.UnixTimeDayStart(2026, 7, 3),
        });
        // Two items of 12 and 18 split the amount of 30 across two categories.
        TransactionRepository.InsertTrsItem(new DataTrsItem { TransactionId = id, CategoryId = categories[0].Id, Name = "Fruit", Amount = 12 });
        TransactionRepository.InsertTrsItem(new DataTrsItem { TransactionId = id, CategoryId = categories[1].Id, Name = "Bus", Amount = 18 });

        var stored = TransactionRepository.LoadTransactionById(id)!;

        Assert.Equal("Market", stored.Title);
        Assert.Equal(TransactionState.Done, stored.State);
        // Order() makes the check independent of the order in which the items load.
        Assert.Equal([12.0, 18.0], stored.Items.Select(i => i.Amount).Order());

        TransactionRepository.DeleteTransaction(id);
        Assert.Null(TransactionRepository.LoadTransactionById(id));
        // Deleting the transaction also removes its items.
        Assert.Empty(TransactionRepository.LoadTrsItems(id));
    }

    [Fact]
    public void MonthlyRuleOccursEveryMonthAndKeepsTheMonthEnd()
    {
        // The rule is expected to recur monthly, with its other settings left at their defaults.
        var rule = new DataRecurringRule
        {
            Title = "Rent", Type = TransactionType.Expense, AccountId = AccountRepository.LoadAccounts()[0].Id,
            Amount = 900, StartDate = "2026-01-31", EndDate = "2026-04-30",
        };
        rule.Id = RecurringRepository.Insert(rule);
        // Occurrences are read from a cache, so the cache is built once the rule has its id.
        RecurringRepository.RegenerateCache(rule);

        var dates = RecurringRepository.VirtualTransactionsForMonth("2026-01-01", "2026-12-31")
            .Select(t => DateTimeOffset.FromUnixTimeSeconds(t.DateTimeUnix).ToLocalTime().Date);

        // 2026 is not a leap year, so February ends on the 28th. March goes back to the 31st
        // rather than staying on the 28th. April ends on the 30th, which is also the end date, and
        // that date is included.
        Assert.Equal([new DateTime(2026, 1, 31), new DateTime(2026, 2, 28), new DateTime(2026, 3, 31), new DateTime(2026, 4, 30)], dates);
    }

    [Fact]
    public void MovedOccurrenceKeepsItsDayWhenTheCachesAreRegenerated()
    {
        var rule = new DataRecurringRule
        {
            Title = "Gym", Type = TransactionType.Expense, AccountId = AccountRepository.LoadAccounts()[0].Id,
            Amount = 40, StartDate = "2026-05-05", EndDate = "2026-05-31",
        };
        rule.Id = RecurringRepository.Insert(rule);
        RecurringRepository.RegenerateCache(rule);
        // The May 5 occurrence moves to May 7; the days are given as yyyyMMdd numbers.
        RecurringRepository.UpdateOccurrenceDate(rule.Id, 20260505, 20260507);

        // What the program does at every start.
        RecurringRepository.RegenerateAllCaches();

        // Exactly one occurrence falls in May, and it must still be on the moved day.
        var moved = RecurringRepository.VirtualTransactionsForMonth("2026-05-01", "2026-05-31").Single();
        Assert.Equal(new DateTime(2026, 5, 7), DateTimeOffset.FromUnixTimeSeconds(moved.DateTimeUnix).ToLocalTime().Date);
    }

    [Fact]
    public void BalancesAndConversionGoThroughTheRates()
    {
        var account = AccountRepository.LoadAccounts()[0];
        // The account is put in EUR while the main currency is USD, so its total needs a
        // conversion.
        account.CurrencyCode = "EUR";
        AccountRepository.Update(account);
        DataSettings.Shared.SetValueFor("base_currency_code", "USD");
        // The settings are reloaded so the new main currency takes effect.
        DataSettings.Shared.LoadSettings();
        // A rate is the USD value of one unit.
        ExchangeRateRepository.Upsert(new DataExchangeRate { RateDate = "2026-01-01", CurrencyCode = "EUR", Rate = 1.25 });
        TransactionRepository.InsertTransaction(new DataTransaction
        {
            Title = "Salary", Type = TransactionType.Income, State = TransactionState.Done,
            AccountId = account.Id, Amount = 200, DateTimeUnix = CalendarHelper.UnixTimeDayStart(2026, 3, 10),
        });
        // DataCenter loads first, and AmountsStore rebuilds from what it holds.
        DataCenter.Shared.LoadData();
        AmountsStore.Shared.Rebuild();

        // The salary lands on March 10, so the day before still shows 0.
        Assert.Equal(0, AmountsStore.Shared.Balance(account.Id, new DateOnly(2026, 3, 9)));
        Assert.Equal(200, AmountsStore.Shared.Balance(account.Id, new DateOnly(2026, 3, 10)));
        // The January rate still applies in March: 200 × 1.25 = 250 in USD.
        Assert.Equal(250, AmountsStore.Shared.TotalInBase(new DateOnly(2026, 3, 10), new HashSet<long> { account.Id }));
    }

    [Fact]
    public void RatesPastTheWindowKeepTheirOwnDays()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Rates are set for today and for 14 and 16 months on; the later two lie past the one-year
        // window.
        foreach (var (day, rate) in new[] { (today, 1.1), (today.AddMonths(14), 1.2), (today.AddMonths(16), 1.1) })
            ExchangeRateRepository.Upsert(new DataExchangeRate { RateDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), CurrencyCode = "EUR", Rate = rate });
        DataCenter.Shared.LoadData();
        AmountsStore.Shared.Rebuild();

        // The window ends a year after today, so this lookup extends it over the two later rates.
        Assert.Equal(1.1, AmountsStore.Shared.Rate("EUR", today.AddMonths(17)));
        // Month 15 falls between the two later rates and takes 1.2 from month 14, so extending the
        // window must keep each rate on its own day.
        Assert.Equal(1.2, AmountsStore.Shared.Rate("EUR", today.AddMonths(15)));
    }
}
