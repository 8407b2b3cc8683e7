/*
 * Tests the transaction editor's view model end to end through the database. One test converts a
 * transfer from a USD account to a EUR account at the stored rate. The other turns an expense into
 * a transfer, which must drop its category items.
 */
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class AddEditTransactionViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void TransferBetweenCurrenciesSavesTheAmountReceivedAtTheStoredRate()
    {
        var from = AccountRepository.Insert(new DataAccount { Name = "Bank Card USD", CurrencyCode = "USD" });
        var to = AccountRepository.Insert(new DataAccount { Name = "Euro card", CurrencyCode = "EUR" });
        ExchangeRateRepository.Upsert(new DataExchangeRate { RateDate = CalendarHelper.ToIsoDate(DateTime.Today), CurrencyCode = "EUR", Rate = 1.08 });
        // Balances and rates come from reference data that only a reload refreshes, so the new
        // accounts and rate are loaded before the editor reads them.
        new MainViewModel().ReloadReferenceData();
        var today = DateTime.Today;

        var vm = new AddEditTransactionViewModel(today.Year, today.Month, today.Day);
        vm.LoadData();
        vm.TrsType = TransactionType.Transfer;
        vm.Title = "To savings";
        vm.SelectedAccountId = from;
        vm.SelectedAccountToId = to;
        // The amount is set one keystroke at a time, as typing does, so the rate and the received
        // amount must follow the last value, 1000.
        foreach (var typed in new[] { "1", "10", "100", "1000" })
            vm.AmountText = typed;
        // The rate is 1 / 1.08 ≈ 0.925926, shown to five places; 1000 at that rate gives the
        // 925.93 received below.
        Assert.Equal("0.92593", vm.ExchangeRateText);
        vm.SaveCommand.Execute(null);

        var saved = TransactionRepository.LoadTransactions().Single();
        Assert.Equal((1000, 925.93), (saved.Amount, saved.AmountTo));
    }

    [Fact]
    public void ExpenseEditedIntoATransferKeepsNoCategoryItems()
    {
        var accounts = AccountRepository.LoadAccounts();
        var today = DateTime.Today;
        var vm = new AddEditTransactionViewModel(today.Year, today.Month, today.Day);
        vm.LoadData();
        vm.Title = "Groceries";
        vm.SelectedAccountId = accounts[0].Id;
        vm.SelectedCategoryId = vm.FilteredCategories[0].Id;
        vm.AmountText = "40";
        vm.SaveCommand.Execute(null);
        // The expense is read back by id, so the edit starts from the stored transaction with its
        // category item.
        var expense = TransactionRepository.LoadTransactionById(TransactionRepository.LoadTransactions().Single().Id)!;

        var edit = new AddEditTransactionViewModel(today.Year, today.Month, today.Day, expense);
        edit.LoadData();
        edit.TrsType = TransactionType.Transfer;
        // The test database seeds two accounts, so index 1 is the other one.
        edit.SelectedAccountToId = accounts[1].Id;
        edit.SaveCommand.Execute(null);

        Assert.Equal(TransactionType.Transfer, TransactionRepository.LoadTransactionById(expense.Id)!.Type);
        Assert.Empty(TransactionRepository.LoadTrsItems(expense.Id));
    }
}
