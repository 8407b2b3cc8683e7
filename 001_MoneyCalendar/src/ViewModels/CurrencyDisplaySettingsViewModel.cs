/*
 * Edits two amount display options, the negative-number format and the currency-symbol position,
 * starting from the values in DataSettings.Shared. Each change stores the enum name under its
 * settings key, updates the shared setting and asks the main view model to refresh formatting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Data;

namespace Money_Calendar.ViewModels;

public sealed partial class CurrencyDisplaySettingsViewModel : SettingsSectionViewModel
{
    private readonly MainViewModel      _main;

    [ObservableProperty]
    public partial NegativeAmountFormat NegativeAmountFormat { get; set; }

    [ObservableProperty]
    public partial CurrencySymbolPosition CurrencySymbolPosition { get; set; }

    public CurrencyDisplaySettingsViewModel(MainViewModel main)
    {
        _main = main;
        Reload();
    }

    protected override void Seed()
    {
        NegativeAmountFormat   = DataSettings.Shared.NegativeAmountFormat;
        CurrencySymbolPosition = DataSettings.Shared.CurrencySymbolPosition;
    }

    partial void OnNegativeAmountFormatChanged(NegativeAmountFormat value)
    {
        // Skipped while seeding so loading the current values doesn't write them back or trigger a
        // refresh.
        if (IsSeeding) return;
        DataSettings.Shared.SetValueFor("negative_amount_format", value.ToString());
        DataSettings.Shared.NegativeAmountFormat = value;
        _main.NotifyFormattingChanged();
    }

    partial void OnCurrencySymbolPositionChanged(CurrencySymbolPosition value)
    {
        if (IsSeeding) return;
        DataSettings.Shared.SetValueFor("currency_symbol_position", value.ToString());
        DataSettings.Shared.CurrencySymbolPosition = value;
        _main.NotifyFormattingChanged();
    }
}
