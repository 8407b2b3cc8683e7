/*
 * Tests that the currencies view model refuses to delete a currency an account uses, deletes an
 * unused one and reloads its list after the delete.
 */
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class CurrenciesSettingsViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void CurrencyOfAnAccountIsKeptWhileAnUnusedOneIsDeleted()
    {
        var vm = new CurrenciesSettingsViewModel();
        // The first account's currency is in use, so Delete is disabled.
        vm.SelectedItem = vm.Items.Single(c => c.Code == AccountRepository.LoadAccounts()[0].CurrencyCode);
        Assert.False(vm.DeleteCommand.CanExecute(null));

        var unused = vm.Items.First(c => AccountRepository.LoadAccounts().All(a => a.CurrencyCode != c.Code));
        vm.SelectedItem = unused;
        vm.DeleteCommand.Execute(null);

        Assert.DoesNotContain(CurrencyRepository.LoadCurrencies(), c => c.Code == unused.Code);
        // The list is read again after the delete and matches the stored currencies.
        Assert.Equal(CurrencyRepository.LoadCurrencies().Count, vm.Items.Count);
    }
}
