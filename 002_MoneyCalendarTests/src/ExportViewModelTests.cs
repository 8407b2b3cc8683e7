/*
 * Checks that exporting without Pro is refused. With one done transaction in the first seeded
 * account and CSV chosen, the export command raises no ExportReady event and sets the status text
 * to the Pro-feature message.
 */
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class ExportViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void ExportWhileFreeIsRefusedAndOffersNoFile()
    {
        var account = AccountRepository.LoadAccounts()[0];
        // This gives the export something to write, so the refusal cannot be put down to an empty
        // account.
        TransactionRepository.InsertTransaction(new DataTransaction
        {
            Title = "Rent", AccountId = account.Id, Amount = 900, State = TransactionState.Done,
            DateTimeUnix = new DateTimeOffset(DateTime.Today).ToUnixTimeSeconds()
        });
        var vm = new ExportViewModel { SelectedFormat = ExportFormat.Csv, SelectedAccountId = account.Id };
        bool offered = false;
        vm.ExportReady += (_, _) => offered = true;

        vm.ExportCommand.Execute(null);

        Assert.False(offered);
        Assert.Equal(Properties.Resources.Text_ExportProFeature, vm.StatusText);
    }
}
