/*
 * Checks the payee form. A whitespace-only name keeps Save disabled. A saved name is stored
 * trimmed and becomes the form title. Delete removes the payee from the store.
 */
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class PayeesSettingsViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void BlankNameIsNotSavedAndAPayeeIsAddedAndDeleted()
    {
        var vm = new PayeesSettingsViewModel();
        vm.StartAddingCommand.Execute(null);
        vm.FName = "  ";
        Assert.False(vm.SaveCommand.CanExecute(null));

        vm.FName = " Acme Corp";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Acme Corp", Assert.Single(PayeeRepository.LoadPayees()).Name);
        Assert.Equal("Acme Corp", vm.FormTitle);

        vm.DeleteCommand.Execute(null);
        Assert.Empty(PayeeRepository.LoadPayees());
    }
}
