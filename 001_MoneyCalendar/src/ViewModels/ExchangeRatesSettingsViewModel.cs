/*
 * Backs the exchange-rate settings screen. It loads currencies from CurrencyRepository and shows
 * the stored rates of the selected currency in date order. The user can add or delete a rate, and
 * with the Pro feature can download rates for one currency over a chosen range or for all
 * currencies over the past month. Every action that writes rates then calls ReloadRates, so Rates
 * always mirrors the repository for the current selection. Command availability comes from the
 * Can* properties, which are re-queried through the NotifyCanExecuteChangedFor attributes and the
 * license-change handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

public partial class ExchangeRatesSettingsViewModel : ObservableObject
{
    public ExchangeRatesSettingsViewModel()
    {
        LicenseStateService.Shared.LicenseStateChanged += OnLicenseStateChanged;
        // Runs in the constructor, so Currencies and Rates are filled before any view binds to
        // them.
        LoadData();
    }

    /// <summary>
    /// IsPro is computed on each read, so nothing announces a license change unless this re-raises
    /// it and makes both Pro-gated commands re-query CanExecute.
    /// </summary>
    private void OnLicenseStateChanged()
    {
        OnPropertyChanged(nameof(IsPro));
        DownloadCommand.NotifyCanExecuteChanged();
        SyncAllCommand.NotifyCanExecuteChanged();
    }

    public bool IsPro => FeatureAccessService.Shared.CanUse(ProFeature.ExchangeRateDownload);
    public ObservableCollection<DataCurrency> Currencies { get; } = [];
    public ObservableCollection<ExchangeRateRow> Rates { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCurrencySelected))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddRateCommand))]
    [NotifyPropertyChangedFor(nameof(SelectedTitle))]
    [NotifyPropertyChangedFor(nameof(SelectedSubtitle))]
    [NotifyPropertyChangedFor(nameof(RateColumnHeader))]
    [NotifyPropertyChangedFor(nameof(ReverseColumnHeader))]
    private DataCurrency? selectedCurrency;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(DownloadCommand))] private DateTime downloadFrom = DateTime.Today.AddMonths(-1);
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(DownloadCommand))] private DateTime downloadTo = DateTime.Today;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(DownloadCommand))] private bool isDownloading;
    [ObservableProperty] private string downloadStatus = "";
    [ObservableProperty] private bool downloadFailed;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SyncAllCommand))] private bool isSyncingAll;
    [ObservableProperty] private string syncStatus = "";
    [ObservableProperty] private DateTime newDate = DateTime.Today;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(AddRateCommand))] private string newRateText = "1";

    public bool IsCurrencySelected => SelectedCurrency != null;
    public bool HasRates => Rates.Count > 0;

    public string SelectedTitle
    {
        get
        {
            var c = SelectedCurrency;
            return c == null ? "" : string.Format(Resources.Text_CurrencyCodeName, c.Code, c.Name);
        }
    }

    public string SelectedSubtitle
    {
        get
        {
            var c = SelectedCurrency;
            return c == null ? "" : string.Format(Resources.Text_CurrencyRateHint, c.Code, c.Code);
        }
    }

    public string RateColumnHeader
    {
        get
        {
            var c = SelectedCurrency;
            return c == null ? "" : string.Format(Resources.Header_RateToUsd, c.Code);
        }
    }

    public string ReverseColumnHeader
    {
        get
        {
            var c = SelectedCurrency;
            return c == null ? "" : string.Format(Resources.Header_RateFromUsd, c.Code);
        }
    }

    /// <summary>
    /// Generated hook that runs after SelectedCurrency changes; it clears the previous currency's
    /// download result before showing the new currency's rates.
    /// </summary>
    partial void OnSelectedCurrencyChanged(DataCurrency? value)
    {
        DownloadStatus = "";
        DownloadFailed = false;
        ReloadRates();
    }

    public void LoadData()
    {
        RefreshCurrencies();
        ReloadRates();
    }

    public void RefreshCurrencies()
    {
        // The code is captured before Clear because the reloaded objects are new instances. The
        // selection is matched again by code, and it becomes null if that code is gone or nothing
        // was selected.
        var selectedCode = SelectedCurrency?.Code;
        Currencies.Clear();
        foreach (var currency in CurrencyRepository.LoadCurrencies())
            Currencies.Add(currency);
        SelectedCurrency = Currencies.FirstOrDefault(c => c.Code == selectedCode);
        // CanSyncAll reads Currencies.Count, and the collection raises no CanExecute change of its
        // own.
        SyncAllCommand.NotifyCanExecuteChanged();
    }

    private void ReloadRates()
    {
        Rates.Clear();
        var currency = SelectedCurrency;
        if (currency != null)
        {
            // Sorting is by ordinal string comparison, which is chronological only while stored
            // dates sort that way, as 2024-01-05 before 2024-02-01.
            var list = ExchangeRateRepository.LoadAll()
                .Where(r => r.CurrencyCode == currency.Code)
                .OrderBy(r => r.RateDate, StringComparer.Ordinal);
            foreach (var r in list)
                Rates.Add(new ExchangeRateRow(r));
        }
        // HasRates is derived from Rates.Count and has no change notification unless it is raised
        // here.
        OnPropertyChanged(nameof(HasRates));
    }

    private static double ParseRate(string text)
    {
        // Commas become dots so "1,25" parses as 1.25 under the invariant culture. "1,234.5"
        // becomes "1.234.5", fails to parse and yields 0.
        var normalized = text.Replace(',', '.');
        // A result of 0 stands for unparseable input; CanAddRate rejects it along with any
        // negative rate.
        return double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    public bool CanDownload => IsPro
        && SelectedCurrency != null
        && !IsDownloading
        && DownloadFrom <= DownloadTo;

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // These guards repeat CanDownload for the case where the command runs without a CanExecute
        // check.
        if (!IsPro)
            return;
        var currency = SelectedCurrency;
        if (currency == null)
            return;
        // While this is true CanDownload is false, so a second download cannot start during the
        // await; finally resets it even after an exception.
        IsDownloading = true;
        DownloadStatus = "";
        try
        {
            var written = await ExchangeRateNetworkService.DownloadRatesAsync(currency.Code, DownloadFrom, DownloadTo);
            ReloadRates();
            DownloadStatus = string.Format(Resources.Text_DownloadedRates, written);
            DownloadFailed = false;
        }
        catch (Exception ex)
        {
            // The exception message becomes the status text, and DownloadFailed lets the view
            // style it as an error.
            DownloadStatus = ex.Message;
            DownloadFailed = true;
        }
        finally
        {
            IsDownloading = false;
        }
    }

    public bool CanSyncAll => IsPro && !IsSyncingAll && Currencies.Count > 0;

    [RelayCommand(CanExecute = nameof(CanSyncAll))]
    private async Task SyncAllAsync()
    {
        if (!IsPro)
            return;
        IsSyncingAll = true;
        SyncStatus = "";
        try
        {
            var today = DateTime.Today;
            // The range is always the month ending today, independent of DownloadFrom and
            // DownloadTo.
            var written = await ExchangeRateNetworkService.DownloadAllRatesAsync(today.AddMonths(-1), today);
            // Only the selected currency's rows are displayed, so reloading them is enough after a
            // sync of all currencies.
            ReloadRates();
            SyncStatus = string.Format(Resources.Text_DownloadedRates, written);
        }
        catch (Exception ex)
        {
            SyncStatus = ex.Message;
        }
        finally
        {
            IsSyncingAll = false;
        }
    }

    /// <summary>
    /// NewRateText notifies AddRateCommand, so each edit re-runs this check; "0", "-2" and "abc"
    /// all disable adding.
    /// </summary>
    public bool CanAddRate => SelectedCurrency != null && ParseRate(NewRateText) > 0;

    [RelayCommand(CanExecute = nameof(CanAddRate))]
    private void AddRate()
    {
        var currency = SelectedCurrency;
        if (currency == null)
            return;
        var row = new DataExchangeRate
        {
            RateDate = CalendarHelper.ToIsoDate(NewDate),
            CurrencyCode = currency.Code,
            Rate = ParseRate(NewRateText)
        };
        // The record is identified by date and currency code, the same pair Delete uses.
        ExchangeRateRepository.Upsert(row);
        ReloadRates();
        // Inputs return to their field defaults so the next entry starts fresh.
        NewRateText = "1";
        NewDate = DateTime.Today;
    }

    [RelayCommand]
    private void DeleteRate(ExchangeRateRow? row)
    {
        if (row == null)
            return;
        // Item is the stored record behind the row; its date and code identify what to delete.
        ExchangeRateRepository.Delete(row.Item.RateDate, row.Item.CurrencyCode);
        ReloadRates();
    }
}
