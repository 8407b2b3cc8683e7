/*
 * Tests the OFX import view model on a sample statement file. The preview gives each entry its
 * FITID, date, payee, type and two-decimal amount, and it marks as a duplicate the entry already
 * tagged in a stored transaction's comments. Without Pro, the import writes nothing, leaves the
 * transaction version at zero and shows the Pro-feature error.
 */
using System.IO;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class ImportOfxViewModelTests : IDisposable
{
    /// <summary>
    /// The path is resolved beside the test binaries, so the sample must be copied to the output's
    /// data folder.
    /// </summary>
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "data", "sample.ofx");

    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void PreviewOfSgmlStatementMarksAnAlreadyImportedFitIdAsDuplicate()
    {
        var vm = new ImportOfxViewModel(new MainViewModel());
        // A transaction an earlier import left in the account, carrying its FITID.
        TransactionRepository.InsertTransaction(new DataTransaction
        {
            Title = "Whole Foods Market", AccountId = vm.SelectedAccountId, Amount = 85.5, Comments = "[ofx:T-002]"
        });

        vm.LoadFile(SamplePath);

        // Only T-002 has a stored transaction carrying its tag, so only that row is a duplicate
        // and left unticked. The other two rows are included.
        Assert.Equal(
            [
                ("T-001", "2026-07-01", "Acme Corp", TransactionType.Income, "4200.00", false, true),
                ("T-002", "2026-07-03", "Whole Foods Market", TransactionType.Expense, "85.50", true, false),
                ("T-003", "2026-07-05", "Transfer to savings", TransactionType.Expense, "500.00", false, true),
            ],
            vm.PreviewRows.Select(r => (r.Transaction.FitId, r.DateText, r.Title, r.Type, r.AmountText, r.IsDuplicate, r.IsIncluded)));
    }

    [Fact]
    public void ImportWhileFreeIsRefusedAndWritesNothing()
    {
        var main = new MainViewModel();
        var vm = new ImportOfxViewModel(main);
        vm.LoadFile(SamplePath);
        // The count is taken after loading the file, so any change would come from the import
        // command alone.
        int before = TransactionRepository.LoadTransactions().Count;

        vm.ImportCommand.Execute(null);

        Assert.Equal(before, TransactionRepository.LoadTransactions().Count);
        // The value stays 0 only if neither NotifyTransactionsChanged nor ReloadReferenceData ran
        // on this main view model.
        Assert.Equal(0, main.TransactionsVersion);
        Assert.Equal(Properties.Resources.Text_ImportProFeature, vm.ErrorText);
        Assert.False(vm.IsPro);
    }
}
