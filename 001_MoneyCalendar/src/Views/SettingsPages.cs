using System.Windows;
using Money_Calendar.ViewModels;
using Money_Calendar.Views.Settings;

namespace Money_Calendar.Views;

/// <summary>
/// The sections of one settings window. Each view and its view model are made when the section is
/// first shown and kept while the window is open; what one section changes reaches the others
/// and the main window from here.
/// </summary>
public sealed class SettingsPages(MainViewModel main)
{
    private readonly Dictionary<SettingsSection, FrameworkElement> _views = [];
    private SettingsSection? _shown;

    public FrameworkElement Show(SettingsSection section)
    {
        Leave();
        _shown = section;
        if (!_views.TryGetValue(section, out var view))
        {
            view = _views[section] = NewView(section);
            view.DataContext = NewViewModel(section);
            return view;
        }

        // Shown again: the other sections may have changed what this one lists.
        switch (view.DataContext)
        {
            case ExchangeRatesSettingsViewModel rates:
                rates.RefreshCurrencies();
                break;
            case RecurringRulesViewModel rules:
                rules.RefreshReferenceData();
                break;
            case ApplicationSettingsPage page:
                page.MainCurrency.Reload();
                break;
            // These read the currencies or the accounts once, when they are made.
            case AccountsSettingsViewModel or ImportOfxViewModel or ExportViewModel:
                view.DataContext = NewViewModel(section);
                break;
        }
        return view;
    }

    /// <summary>
    /// Balances and reports read accounts, currencies, rates and categories from DataCenter, which
    /// only a reload refreshes; so leaving a section that edits them, or closing the window on it,
    /// reloads them.
    /// </summary>
    public void Leave()
    {
        if (_shown is SettingsSection.Accounts or SettingsSection.Categories
            or SettingsSection.Currencies or SettingsSection.ExchangeRates)
            main.ReloadReferenceData();
        _shown = null;
    }

    private static FrameworkElement NewView(SettingsSection section) => section switch
    {
        SettingsSection.Accounts => new AccountsSettingsView(),
        SettingsSection.Categories => new CategoriesSettingsView(),
        SettingsSection.Tags => new TagsSettingsView(),
        SettingsSection.Payees => new PayeesSettingsView(),
        SettingsSection.Currencies => new CurrenciesSettingsView(),
        SettingsSection.ExchangeRates => new ExchangeRatesSettingsView(),
        SettingsSection.Recurring => new RecurringRulesView(),
        SettingsSection.ImportOfx => new ImportOfxView(),
        SettingsSection.Export => new ExportView(),
        _ => new ApplicationSettingsView(),
    };

    private object NewViewModel(SettingsSection section) => section switch
    {
        SettingsSection.Accounts => new AccountsSettingsViewModel(),
        SettingsSection.Categories => new CategoriesSettingsViewModel(main),
        SettingsSection.Tags => new TagsSettingsViewModel(),
        SettingsSection.Payees => new PayeesSettingsViewModel(),
        SettingsSection.Currencies => new CurrenciesSettingsViewModel(),
        SettingsSection.ExchangeRates => new ExchangeRatesSettingsViewModel(),
        SettingsSection.Recurring => new RecurringRulesViewModel(main),
        SettingsSection.ImportOfx => new ImportOfxViewModel(main),
        SettingsSection.Export => new ExportViewModel(),
        _ => NewApplicationPage(),
    };

    private ApplicationSettingsPage NewApplicationPage()
    {
        ApplicationSettingsPage page = new(main);
        page.Backup.Restored += () => AfterDataReplaced(page);
        page.ResetData.Reset += () => AfterDataReplaced(page);
        return page;
    }

    /// <summary>
    /// A restore or a reset has already reloaded the main window; the sections made before it
    /// still hold the old data, so they get new view models, and the cards re-read their values
    /// (a reset adds a backup file).
    /// </summary>
    private void AfterDataReplaced(ApplicationSettingsPage page)
    {
        foreach (var (section, view) in _views)
        {
            if (section != SettingsSection.Application)
                view.DataContext = NewViewModel(section);
        }
        page.Backup.Reload();
        page.MainCurrency.Reload();
        page.CurrencyDisplay.Reload();
    }
}

/// <summary>
/// The view models of the Application section's cards; both backup cards share one.
/// </summary>
public sealed class ApplicationSettingsPage(MainViewModel main)
{
    public AppearanceSettingsViewModel Appearance { get; } = new();
    public BaseCurrencySettingsViewModel MainCurrency { get; } = new(main);
    public CurrencyDisplaySettingsViewModel CurrencyDisplay { get; } = new(main);
    public BackupSettingsViewModel Backup { get; } = new(main);
    public DatabaseLocationSettingsViewModel DatabaseLocation { get; } = new();
    public ResetDataSettingsViewModel ResetData { get; } = new(main);
}
