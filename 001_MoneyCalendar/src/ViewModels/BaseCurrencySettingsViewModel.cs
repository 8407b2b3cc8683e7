/*
 * Offers the currencies from CurrencyRepository for picking a base currency. A pick is saved both
 * through SetValueFor and through the BaseCurrencyCode property, and then the main view model is
 * told to refresh its transactions.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;

namespace Money_Calendar.ViewModels;

public sealed partial class BaseCurrencySettingsViewModel : SettingsSectionViewModel
{
    private readonly MainViewModel _main;

    public BaseCurrencySettingsViewModel(MainViewModel main)
    {
        _main = main;
        Reload();
    }

    public List<DataCurrency> Currencies { get; private set; } = new();

    [ObservableProperty]
    private string selectedCode = "";

    protected override void Seed()
    {
        Currencies = CurrencyRepository.LoadCurrencies();
        OnPropertyChanged(nameof(Currencies));
        SelectedCode = DataSettings.Shared.BaseCurrencyCode;
    }

    partial void OnSelectedCodeChanged(string value)
    {
        // Skipped during seeding, so loading the current code does not save it again. An empty
        // selection is also skipped, so it never clears the stored base currency.
        if (IsSeeding || string.IsNullOrEmpty(value)) return;
        DataSettings.Shared.SetValueFor("base_currency_code", value);
        DataSettings.Shared.BaseCurrencyCode = value;
        _main.NotifyTransactionsChanged();
    }
}
