/*
 * Tests the accounts settings view model against a fresh test database for each test. It covers
 * adding and saving an account through the view model's commands, refusing to delete an account
 * that a transaction uses, and matching names without regard to case.
 */
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

/// <summary>
/// The shared collection keeps these tests from running alongside others on the one shared
/// database.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class AccountsSettingsViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void AddedAccountIsSavedAndCannotBeDeletedOnceATransactionUsesIt()
    {
        var vm = new AccountsSettingsViewModel();
        vm.StartAddingCommand.Execute(null);
        // The padding is trimmed on save, which is why the lookup below finds "Travel Card".
        vm.FName = "  Travel Card ";
        vm.FCurrencyCode = "EUR";
        vm.FAccountType = AccountType.CreditCard;
        vm.SaveCommand.Execute(null);

        var saved = AccountRepository.LoadAccounts().Single(a => a.Name == "Travel Card");
        // The icon follows from the chosen CreditCard type, not from anything typed.
        Assert.Equal(("EUR", AccountType.CreditCard, "creditcard.fill"), (saved.CurrencyCode, saved.AccountType, saved.Icon));

        TransactionRepository.InsertTransaction(new DataTransaction { Title = "Hotel", AccountId = saved.Id, Amount = 120 });
        // A new view model reloads its list, so the account and its use by the transaction are
        // read fresh.
        var reopened = new AccountsSettingsViewModel();
        reopened.SelectedItem = reopened.Items.Single(a => a.Id == saved.Id);
        Assert.False(reopened.DeleteCommand.CanExecute(null));
        // Executing the disabled command anyway must still leave the account stored.
        reopened.DeleteCommand.Execute(null);

        Assert.NotNull(AccountRepository.ById(saved.Id));
    }

    [Fact]
    public void ASecondAccountOfTheSameNameIgnoringCaseCannotBeSavedButARenameInAnotherCaseCan()
    {
        var vm = new AccountsSettingsViewModel();
        vm.StartAddingCommand.Execute(null);
        vm.FName = "Savings";
        vm.SaveCommand.Execute(null);

        vm.StartAddingCommand.Execute(null);
        vm.FName = "savings";
        // "savings" clashes with "Savings" when case is ignored, so Save is off, and forcing it
        // stores nothing.
        Assert.False(vm.SaveCommand.CanExecute(null));
        vm.SaveCommand.Execute(null);
        Assert.Equal(["Savings"], AccountRepository.LoadAccounts().Where(a => a.Name.Equals("savings", StringComparison.OrdinalIgnoreCase)).Select(a => a.Name));

        vm.SelectedItem = vm.Items.Single(a => a.Name == "Savings");
        // Renaming an account to another case of its own name is not a clash.
        vm.FName = "SAVINGS";
        vm.SaveCommand.Execute(null);
        Assert.Contains(AccountRepository.LoadAccounts(), a => a.Name == "SAVINGS");
    }
}
