/*
 * Tests the view models of the Application section's cards. The main currency and the
 * negative-amount format are stored in the settings, and the backup card does nothing for a free
 * user. A reset backs up the data before reseeding it and reloading the main window.
 */
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

/// <summary>The view models of the Application section's cards.</summary>
[Collection(TestDatabase.Collection)]
public sealed class ApplicationSettingsViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void ChosenMainCurrencyIsStoredAndBalancesAreRecomputed()
    {
        var main = new MainViewModel();
        var vm = new BaseCurrencySettingsViewModel(main);
        // Any currency other than the current one is picked, so setting it is a real change.
        var other = vm.Currencies.First(c => c.Code != vm.SelectedCode).Code;

        vm.SelectedCode = other;

        // The settings are reloaded from storage, so the check sees what was saved, not a value
        // held in memory.
        DataSettings.Shared.LoadSettings();
        Assert.Equal(other, DataSettings.Shared.BaseCurrencyCode);
        // One recomputation after the change moves the version from 0 to 1.
        Assert.Equal(1, main.TransactionsVersion);
    }

    [Fact]
    public void NegativeAmountFormatIsStored()
    {
        var vm = new CurrencyDisplaySettingsViewModel(new MainViewModel());

        vm.NegativeAmountFormat = NegativeAmountFormat.Parentheses;

        DataSettings.Shared.LoadSettings();
        Assert.Equal(NegativeAmountFormat.Parentheses, DataSettings.Shared.NegativeAmountFormat);
    }

    [Fact]
    public void BackupCardsRefuseWhileFree()
    {
        var main = new MainViewModel();
        var vm = new BackupSettingsViewModel(main);
        bool enabled = BackupService.IsEnabled;
        bool restored = false;
        vm.Restored += () => restored = true;

        // Flipping the launch setting makes any write visible: had it been stored, IsEnabled would
        // differ from the value read before.
        vm.RunOnLaunch = !enabled;
        vm.BackupNowCommand.Execute(null);
        // This is a made-up backup entry; a free user's restore must not reload the main window,
        // raise Restored or set a status.
        vm.RestoreCommand.Execute(new BackupFile("backup-2026-01-01-00-00-00.bckp", new DateTime(2026, 1, 1), 1));

        Assert.False(vm.IsPro);
        Assert.Equal(enabled, BackupService.IsEnabled);
        // No backup ran, so the backup folder was never created.
        Assert.False(Directory.Exists(BackupService.BackupFolderPath));
        Assert.Equal((0, false, ""), (main.Reloads, restored, vm.RestoreStatus));
    }

    [Fact]
    public void ResetBacksUpFirstThenReseedsAndReloads()
    {
        // The transaction gives the reset something to remove.
        TransactionRepository.InsertTransaction(new DataTransaction { Title = "Rent", AccountId = AccountRepository.LoadAccounts()[0].Id, Amount = 900 });
        var main = new MainViewModel();
        var vm = new ResetDataSettingsViewModel(main);
        bool reset = false;
        vm.Reset += () => reset = true;

        vm.ResetDataCommand.Execute(null);

        // Exactly one backup file is written before the data is wiped, and the status names it.
        var backup = Assert.Single(Directory.GetFiles(BackupService.BackupFolderPath, "backup-*.bckp"));
        Assert.Equal(string.Format(Properties.Resources.Text_DataResetWithBackup, Path.GetFileName(backup)), vm.Status);
        Assert.Empty(TransactionRepository.LoadTransactions());
        // Reseeding brings back the two default accounts.
        Assert.Equal(2, AccountRepository.LoadAccounts().Count);
        Assert.Equal((1, true), (main.Reloads, reset));
    }
}
