/*
 * Tests the CSV import view model on the sample file shipped with the tests. It checks the
 * preview's dates, types, amounts and duplicate marks, and that a free licence blocks the import.
 * It also checks that import templates save, bring back and delete their settings.
 */
using System.IO;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class CsvImportViewModelTests : IDisposable
{
    /// <summary>
    /// The sample file is copied beside the test assembly, under data.
    /// </summary>
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "data", "sample.csv");

    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void PreviewMarksAKnownIdAsDuplicateAndImportWhileFreeWritesNothing()
    {
        var main = new MainViewModel();
        var vm = new CsvImportViewModel(main);
        var card = vm.Accounts.Single(a => a.Name == "Bank Card");
        vm.SelectedAccountId = card.Id;
        // A stored transaction with the second row's external id makes that row a duplicate, left
        // out of the import.
        TransactionRepository.InsertTransaction(new DataTransaction { Title = "Groceries", AccountId = card.Id, Amount = 85.5, ExtId = "T-002" });

        vm.LoadFile(SamplePath);

        // The period spans the earliest and latest dates in the file.
        Assert.Equal((new DateTime(2026, 7, 1), new DateTime(2026, 7, 5)), (vm.PeriodFrom, vm.PeriodTo));
        Assert.Equal(
            [
                ("2026-07-01", TransactionType.Income, "4200.00", CsvRowStatus.New, true),
                ("2026-07-03", TransactionType.Expense, "85.50", CsvRowStatus.Duplicate, false),
                ("2026-07-05", TransactionType.Transfer, "500.00", CsvRowStatus.New, true),
            ],
            vm.PreviewRows.Select(r => (r.DateText, r.Row.Type, r.AmountText, r.Status, r.IsIncluded)));

        // The test database is free, so Import must write nothing.
        vm.ImportCommand.Execute(null);

        Assert.Single(TransactionRepository.LoadTransactions());
        // Only the transaction inserted above remains, with no version bump and no result text.
        Assert.Equal((0, ""), (main.TransactionsVersion, vm.ResultText));
    }

    [Fact]
    public void SavedTemplateBringsBackItsSettingsAndCanBeDeleted()
    {
        var vm = new CsvImportViewModel(new MainViewModel());
        vm.Delimiter = ";";
        // The type source is set through its display label, and TypeSource follows from it, as the
        // check after reopening shows.
        vm.TypeSourceLabel = Properties.Resources.Option_CsvTypeFromAmountSign;
        vm.TemplateName = "Bank export";
        vm.SaveTemplateCommand.Execute(null);

        // A new view model reads the templates from the database, so the test checks what was
        // stored.
        var reopened = new CsvImportViewModel(new MainViewModel());
        reopened.SelectedTemplate = reopened.Templates.Single(t => t.Name == "Bank export");
        Assert.Equal((";", CsvTypeSource.AmountSign), (reopened.Delimiter, reopened.TypeSource));

        reopened.DeleteTemplateCommand.Execute(null);
        Assert.Empty(CsvImportTemplateRepository.LoadTemplates());
    }
}
