/*
 * Tests the exchange-rate settings view model on a fresh database per test. A manual rate entered
 * twice for one currency and day leaves one row holding the later value, and deleting that row
 * empties both the list and the store. Without Pro, the download and sync commands are disabled,
 * and running them anyway writes no status and stores nothing.
 */
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class ExchangeRatesSettingsViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void ManualRateReplacesTheRateOfItsDateAndCanBeDeleted()
    {
        var vm = new ExchangeRatesSettingsViewModel();
        vm.SelectedCurrency = vm.Currencies.Single(c => c.Code == "EUR");

        vm.NewDate = new DateTime(2026, 3, 1);
        // The first entry uses a decimal comma and the second a decimal point, and both fall on
        // the same day, so the check shows that the second entry replaces the first.
        vm.NewRateText = "1,25";
        vm.AddRateCommand.Execute(null);
        vm.NewDate = new DateTime(2026, 3, 1);
        vm.NewRateText = "1.08";
        vm.AddRateCommand.Execute(null);

        var row = Assert.Single(vm.Rates);
        Assert.Equal(("2026-03-01", 1.08), (row.Date, row.Item.Rate));

        vm.DeleteRateCommand.Execute(row);
        Assert.False(vm.HasRates);
        Assert.Empty(ExchangeRateRepository.LoadAll());
    }

    [Fact]
    public async Task RateDownloadsWhileFreeAreRefused()
    {
        var vm = new ExchangeRatesSettingsViewModel();
        vm.SelectedCurrency = vm.Currencies.Single(c => c.Code == "EUR");

        Assert.False(vm.IsPro);
        Assert.False(vm.DownloadCommand.CanExecute(null));
        Assert.False(vm.SyncAllCommand.CanExecute(null));

        // ExecuteAsync is called directly despite CanExecute being false, so these lines check
        // that the command bodies themselves leave both status texts empty.
        await vm.DownloadCommand.ExecuteAsync(null);
        await vm.SyncAllCommand.ExecuteAsync(null);

        Assert.Equal(("", ""), (vm.DownloadStatus, vm.SyncStatus));
        Assert.Empty(ExchangeRateRepository.LoadAll());
    }
}
