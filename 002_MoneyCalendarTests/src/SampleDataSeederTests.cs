/*
 * Checks what SampleDataSeeder.Generate writes into a fresh default database. It creates four
 * accounts in name order and seven recurring rules. The daily coffee rule has Done occurrences
 * stored from the first of last month through today and planned ones for the rest of this month.
 * There are 28 one-off transactions.
 */
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class SampleDataSeederTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void GenerateAddsAccountsRulesWithTheirOccurrencesAndTransactions()
    {
        SampleDataSeeder.Generate();

        Assert.Equal(["Bank Card", "Cash", "Savings", "Travel Card"], AccountRepository.LoadAccounts().Select(a => a.Name));
        var coffee = RecurringRepository.LoadAll().Single(r => r.Title == "Morning Coffee");
        Assert.Equal(7, RecurringRepository.LoadAll().Count);

        // The daily rule's occurrences up to today are stored as Done; the rest of the month stays planned.
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var transactions = TransactionRepository.LoadTransactions();
        // The first of last month through today, both included. For example, on the 10th after a
        // 31-day month, that is 31 + 9 + 1 = 41 Done occurrences.
        Assert.Equal((today - monthStart.AddMonths(-1)).Days + 1,
            transactions.Count(t => t.RecurringRuleId == coffee.Id && t.State == TransactionState.Done));
        var planned = RecurringRepository.VirtualTransactionsForMonth(
            CalendarHelper.ToIsoDate(monthStart), CalendarHelper.ToIsoDate(monthStart.AddMonths(1).AddDays(-1)));
        // Only the days after today stay planned. For example, on the 10th of a 30-day month, 30 -
        // 10 = 20.
        Assert.Equal(DateTime.DaysInMonth(today.Year, today.Month) - today.Day, planned.Count(t => t.RecurringRuleId == coffee.Id));

        // Fourteen one-offs in each of the two months.
        Assert.Equal(28, transactions.Count(t => t.RecurringRuleId == 0));
    }
}
