/*
 * Drives the main window: it holds the shown month and year, the selected day, which accounts are
 * shown, each account's balance on the selected day and a bar chart of daily balances. LoadData
 * must run first, because it connects the database, loads settings and data, rebuilds the shared
 * caches, sets the date and only then creates the child view models that receive this instance.
 * Month and year changes recompute balances and rebuild the chart, while a day change only
 * recomputes balances and moves the highlight band. Callers report data edits through
 * NotifyTransactionsChanged, which rebuilds AmountsStore before anything reads from it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Money_Calendar.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    Models.AppUpdate? availableUpdate;

    /// <summary>
    /// Computed, so it gets no generated notification; OnAvailableUpdateChanged raises it by hand.
    /// </summary>
    public bool IsUpdateAvailable => AvailableUpdate is not null;

    [ObservableProperty]
    int month = DateTime.Now.Month;
    [ObservableProperty]
    int year = DateTime.Now.Year;
    public string MonthTitle => CalendarHelper.MonthName(Year, Month);
    [ObservableProperty]
    int selectedDay;

    /// The currently selected tab.
    [ObservableProperty]
    MainTab selectedTab;

    /// Total of all accounts in the base currency; null when unavailable.
    [ObservableProperty]
    double? totalInBaseCurrency;

    /// <summary>
    /// Replaced whole by RebuildChart; each assignment first runs OnBalanceChartModelChanging, so
    /// the theme is applied before bindings see the new model.
    /// </summary>
    [ObservableProperty]
    PlotModel balanceChartModel = new();

    /// Bumped whenever DailyBalances is republished.
    [ObservableProperty]
    int dailyBalancesVersion;

    /// Balance on each day of the month in the base currency for the shown
    /// accounts; null when there is nothing to chart. Rebuilt by RebuildChart.
    public IReadOnlyList<double>? DailyBalances { get; private set; }

    /// <summary>
    /// Kept so MoveSelectedDayBand can shift the band inside the current plot; it is null while the
    /// chart is empty.
    /// </summary>
    private RectangleAnnotation? _selectedDayBand;

    /// Every account with a checkbox, including the "All accounts" row.
    public ObservableCollection<AccountRowViewModel> AccountRows { get; } = new();

    /// <summary>
    /// Balances on SelectedDay for every account, not only shown ones; it is empty when SelectedDay
    /// is out of range.
    /// </summary>
    private Dictionary<long, double> _accountBalances = new();

    [ObservableProperty]
    private int transactionsVersion;
    /// <summary>
    /// null means every account is shown and an empty set means none. A set that grows to cover
    /// every account is turned back into null.
    /// </summary>
    private HashSet<long>? _selectedAccountIds;

    /// Currently shown accounts. null means all accounts shown.
    public IReadOnlySet<long>? SelectedAccountIds => _selectedAccountIds;

    /// <summary>
    /// Assigned null! here and set only in LoadData, so reading these three before then yields
    /// null.
    /// </summary>
    public CalendarViewModel CalendarViewModel { get; private set; } = null!;
    public TransactionsListViewModel TransactionsListViewModel { get; private set; } = null!;
    public ReportsViewModel ReportsViewModel { get; private set; } = null!;

    public bool IsPro => LicenseStateService.Shared.IsPro;

    public MainViewModel()
    {
        LicenseStateService.Shared.LicenseStateChanged += OnLicenseStateChanged;
    }

    void OnLicenseStateChanged() => OnPropertyChanged(nameof(IsPro));

    partial void OnAvailableUpdateChanged(AppUpdate? value) => OnPropertyChanged(nameof(IsUpdateAvailable));

    /// <summary>
    /// Also raises MonthTitle, which has no generated notification of its own.
    /// </summary>
    partial void OnMonthChanged(int value)
    {
        OnPropertyChanged(nameof(MonthTitle));
        UpdateBalances();
        RebuildChart();
    }

    partial void OnYearChanged(int value)
    {
        OnPropertyChanged(nameof(MonthTitle));
        UpdateBalances();
        RebuildChart();
    }

    /// <summary>
    /// The bars depend only on month and selection, so a day change moves the band instead of
    /// rebuilding the plot.
    /// </summary>
    partial void OnSelectedDayChanged(int value)
    {
        UpdateBalances();
        MoveSelectedDayBand();
    }

    partial void OnBalanceChartModelChanging(PlotModel value) => ChartTheme.Apply(value);

    /// <summary>
    /// Order matters: the backup runs before connecting, settings load before data, and caches and
    /// missed marks come before AmountsStore is rebuilt from them.
    /// </summary>
    public void LoadData()
    {
        BackupService.PerformBackupIfEnabled();
        SqliteDb.Shared.Connect();
        DataSettings.Shared.LoadSettings();
        DataCenter.Shared.LoadData();
        RecurringRepository.RegenerateAllCaches();
        TransactionRepository.MarkMissedTransactions();
        AmountsStore.Shared.Rebuild();

        var today = DateTime.Now;
        // The generated setters run their change hooks only when the value differs. The explicit
        // calls below cover the case where today's date is already set.
        Month = today.Month;
        Year = today.Year;
        SelectedDay = today.Day;
        UpdateBalances();
        RebuildChart();

        // Created last, once data and date are in place, since each receives this instance.
        CalendarViewModel = new CalendarViewModel(this);
        TransactionsListViewModel = new TransactionsListViewModel(this);
        ReportsViewModel = new ReportsViewModel(this);
    }

    /// After the user restores a backup, reload settings and data so the UI
    /// reflects the newly restored database without restarting; selected accounts
    /// the restored file lacks are dropped as after any account change.
    public void ReloadAfterRestore()
    {
        RecurringRepository.RegenerateAllCaches();
        TransactionRepository.MarkMissedTransactions();
        ReloadReferenceData();
    }

    /// Reload settings and reference data, drop selections of accounts that
    /// no longer exist, then recompute balances and caches.
    public void ReloadReferenceData()
    {
        DataSettings.Shared.LoadSettings();
        DataCenter.Shared.LoadData();
        // Example: selected {1,2} and restored accounts {2,3} leave {2}, which stays a subset.
        // Restored accounts {1,2} leave a set whose count equals 2, which becomes null, meaning
        // all accounts.
        if (_selectedAccountIds is not null)
        {
            var currentIds = DataCenter.Shared.Accounts.Select(a => a.Id).ToHashSet();
            _selectedAccountIds.IntersectWith(currentIds);
            if (_selectedAccountIds.Count == currentIds.Count)
                _selectedAccountIds = null;
            OnPropertyChanged(nameof(SelectedAccountIds));
        }
        NotifyTransactionsChanged();
    }

    /// Call after transactions are added/edited/deleted to refresh displays
    public void NotifyTransactionsChanged()
    {
        // Rebuilt first because UpdateBalances and RebuildChart read balances and totals from
        // AmountsStore.
        AmountsStore.Shared.Rebuild();
        TransactionsVersion++;
        UpdateBalances();
        RebuildChart();
    }

    /// Call after currency/rate settings change. Transaction data is
    /// unchanged; displayed amounts still need recomputing for new formats.
    public void NotifyFormattingChanged()
    {
        // Unlike NotifyTransactionsChanged, this leaves AmountsStore as it is and only refreshes
        // what reads from it.
        TransactionsVersion++;
        UpdateBalances();
        RebuildChart();
    }

    public void RefreshTheme()
    {
        RebuildChart();
        // The null check lets this run before LoadData has created ReportsViewModel.
        ReportsViewModel?.RefreshTheme();
    }

    [RelayCommand]
    void ShowPreviousMonth()
    {
        // Year is set before Month, so each setter fires its own hook. Going back from January
        // 2024 briefly shows January 2023 before December 2023.
        var shifted = CalendarHelper.AddMonths(Year, Month, -1);
        Year = shifted.Year;
        Month = shifted.Month;
    }

    [RelayCommand]
    void ShowNextMonth()
    {
        var shifted = CalendarHelper.AddMonths(Year, Month, 1);
        Year = shifted.Year;
        Month = shifted.Month;
    }

    /// null means the "All accounts" row; otherwise toggles that account.
    void ToggleAccount(long? id)
    {
        // Example with accounts {1,2,3}, all shown (null): toggling 2 gives {1,3}, and toggling 2
        // again gives {1,2,3}, which collapses to null. The "All accounts" row switches from null
        // to an empty set and from any set, partial or empty, back to null.
        var allIds = DataCenter.Shared.Accounts.Select(a => a.Id).ToList();
        if (id is null)
        {
            _selectedAccountIds = _selectedAccountIds is null ? new HashSet<long>() : null;
        }
        else if (_selectedAccountIds is null)
        {
            _selectedAccountIds = new HashSet<long>(allIds);
            _selectedAccountIds.Remove(id.Value);
        }
        else if (!_selectedAccountIds.Remove(id.Value))
        {
            _selectedAccountIds.Add(id.Value);
            if (_selectedAccountIds.Count == allIds.Count)
                _selectedAccountIds = null;
        }
        OnPropertyChanged(nameof(SelectedAccountIds));
        UpdateBalances();
        RebuildChart();
    }

    private void RebuildAccountRows()
    {
        // Rows are rebuilt from scratch on every balance update rather than updated in place.
        AccountRows.Clear();
        var selected = _selectedAccountIds;
        var allChecked = selected is null;
        var noneChecked = selected is not null && selected.Count == 0;

        // The first row carries a null id, which routes its toggle to the "All accounts" branch.
        // Its checkbox is null (mixed) when only some accounts are shown.
        AccountRows.Add(new AccountRowViewModel(null, ToggleAccount)
        {
            Name = Resources.Text_AllAccounts,
            CurrencyCode = TotalInBaseCurrency is null ? "" : DataSettings.Shared.BaseCurrencyCode,
            Amount = TotalInBaseCurrency ?? 0,
            IsChecked = allChecked ? true : noneChecked ? false : null,
        });
        foreach (var account in DataCenter.Shared.Accounts)
        {
            // Yields 0 for accounts absent from the dictionary, for example after an out-of-range
            // day has emptied it.
            var amount = _accountBalances.GetValueOrDefault(account.Id);
            AccountRows.Add(new AccountRowViewModel(account.Id, ToggleAccount)
            {
                Name = account.Name,
                CurrencyCode = account.CurrencyCode,
                Amount = amount,
                IsChecked = selected is null || selected.Contains(account.Id),
            });
        }
    }

    public void UpdateBalances()
    {
        // Covers day 0 and days past the month's end, such as 31 after moving to a 30-day month.
        // The rows are still rebuilt, with zero amounts and no total.
        if (SelectedDay <= 0 || SelectedDay > CalendarHelper.GetTotalDaysInMonth(Year, Month))
        {
            _accountBalances = new Dictionary<long, double>();
            TotalInBaseCurrency = null;
            RebuildAccountRows();
            return;
        }
        var day = new DateOnly(Year, Month, SelectedDay);
        _accountBalances = DataCenter.Shared.Accounts.ToDictionary(
            a => a.Id, a => AmountsStore.Shared.Balance(a.Id, day));
        TotalInBaseCurrency = AmountsStore.Shared.TotalInBase(day, null);
        RebuildAccountRows();
    }

    /// One bar per day of the month with the balance of the shown accounts.
    private void RebuildChart()
    {
        var baseCurrency = DataSettings.Shared.BaseCurrencyCode;
        var accounts = _selectedAccountIds is null
            ? DataCenter.Shared.Accounts
            : DataCenter.Shared.Accounts.Where(a => _selectedAccountIds.Contains(a.Id)).ToList();
        var plotModel = new PlotModel
        {
            PlotAreaBorderThickness = new OxyThickness(0),
            Padding = new OxyThickness(0)
        };
        // With no base currency or no shown account, an empty plot is published. The band is set
        // to null so MoveSelectedDayBand does nothing, and DailyBalances becomes null.
        if (string.IsNullOrEmpty(baseCurrency) || accounts.Count == 0)
        {
            _selectedDayBand = null;
            PublishDailyBalances(null);
            BalanceChartModel = plotModel;
            return;
        }

        var daysInMonth = CalendarHelper.GetTotalDaysInMonth(Year, Month);
        // The range 0.5 to daysInMonth + 0.5 gives each day a unit-wide slot; bars span day ± 0.4
        // inside it.
        var xAxis = new LinearAxis()
        {
            Position = AxisPosition.Bottom,
            IsAxisVisible = false,
            Minimum = 0.5,
            Maximum = daysInMonth + 0.5
        };
        var series = new CaptionBarSeries
        {
            StrokeThickness = 0,
            DescribeBar = item =>
            {
                // The bar's midpoint recovers its day: (5 − 0.4 + 5 + 0.4) / 2 = 5. The "M" format
                // yields the month-and-day pattern.
                var day = (int)Math.Round((item.X0 + item.X1) / 2);
                var amount = CurrencyFormat.Format(item.Y1, baseCurrency);
                return day < 1 || day > daysInMonth ? amount
                    : $"{new DateTime(Year, Month, day):M}{Environment.NewLine}{amount}";
            }
        };
        // A null result becomes all zeros, so every day still gets a bar.
        var totals = AmountsStore.Shared.DailyTotalsInBase(Year, Month, _selectedAccountIds)
            ?? new double[daysInMonth];
        PublishDailyBalances(totals);
        // Starting both at 0 keeps zero inside the range: balances between 100 and 500 give min 0
        // and max 500.
        var min = 0.0;
        var max = 0.0;
        for (var day = 1; day <= daysInMonth; day++)
        {
            var total = totals[day - 1];
            series.Items.Add(new RectangleBarItem(day - 0.4, 0, day + 0.4, total)
            {
                Color = total >= 0 ? ChartTheme.Income : ChartTheme.Expense
            });
            min = Math.Min(min, total);
            max = Math.Max(max, total);
        }
        // Labels only at the extremes actually reached, plus 0 when it sits
        // apart from them; 0 also gets its own gridline.
        var balanceAxis = new SparseTickAxis
        {
            Position = AxisPosition.Right,
            TickValues = BalanceLabelValues(min, max),
            AxislineStyle = LineStyle.None,
            TickStyle = TickStyle.None,
            FontSize = 10,
            MajorGridlineStyle = LineStyle.Dot,
            ExtraGridlines = new[] { 0.0 },
            ExtraGridlineStyle = LineStyle.Solid,
            ExtraGridlineColor = ChartTheme.Grid,
            ExtraGridlineThickness = 1,
            MinimumPadding = 0.12,
            MaximumPadding = 0.12,
            AxisTickToLabelDistance = 2,
            LabelFormatter = CompactAmount
        };

        // Highlights the selected day behind the bars.
        _selectedDayBand = new RectangleAnnotation
        {
            Layer = AnnotationLayer.BelowSeries,
            Fill = OxyColor.FromAColor(51, ChartTheme.Transfer),
            StrokeThickness = 0
        };
        // Placed before being added, so the first draw already shows the selected day.
        PositionSelectedDayBand(daysInMonth);
        plotModel.Annotations.Add(_selectedDayBand);

        plotModel.Series.Add(series);
        plotModel.Axes.Add(xAxis);
        plotModel.Axes.Add(balanceAxis);
        BalanceChartModel = plotModel;
    }

    /// Moves the band without rebuilding the plot: the bars behind it don't
    /// change with the selected day.
    private void MoveSelectedDayBand()
    {
        if (_selectedDayBand is null)
            return;
        PositionSelectedDayBand(CalendarHelper.GetTotalDaysInMonth(Year, Month));
        // Passing false redraws without refreshing series data, which is enough for a moved
        // annotation.
        BalanceChartModel.InvalidatePlot(false);
    }

    private void PositionSelectedDayBand(int daysInMonth)
    {
        if (_selectedDayBand is null)
            return;
        // Outside the month, the band collapses to zero width at x = 0, left of the axis minimum
        // of 0.5.
        var on = SelectedDay is >= 1 && SelectedDay <= daysInMonth;
        _selectedDayBand.MinimumX = on ? SelectedDay - 0.5 : 0;
        _selectedDayBand.MaximumX = on ? SelectedDay + 0.5 : 0;
    }

    /// <summary>
    /// DailyBalances has no change notification of its own; the version bump signals each publish,
    /// even when the same list or null is republished.
    /// </summary>
    private void PublishDailyBalances(IReadOnlyList<double>? balances)
    {
        DailyBalances = balances;
        DailyBalancesVersion++;
    }

    /// One tick per sign actually reached, plus 0 unless it is crowded against
    /// one of them -- otherwise 0 would read as a second copy of that number.
    private static IList<double> BalanceLabelValues(double min, double max)
    {
        // Example: min −100 and max 1000 give span 1100 and threshold 198. Since |−100| is not
        // above 198, the result is [1000, −100]. With min −500 the result is [1000, −500, 0]. When
        // min and max are both 0, the span is 0 and only 0 is returned.
        var values = new List<double>();
        if (max > 0)
            values.Add(max);
        if (min < 0)
            values.Add(min);
        var span = max - min;
        if (span <= 0 || values.All(v => Math.Abs(v) > span * 0.18))
            values.Add(0);
        return values;
    }

    /// <summary>
    /// Example: 1,500,000 becomes "1.5M" and 250,000 becomes "250k", because scaled values of 100
    /// or more drop the decimal. Values under 1,000 are shown whole. The N formats use the current
    /// culture's separators.
    /// </summary>
    private static string CompactAmount(double value)
    {
        var abs = Math.Abs(value);
        var (scaled, unit) = abs >= 1_000_000_000 ? (value / 1_000_000_000, "B")
                           : abs >= 1_000_000 ? (value / 1_000_000, "M")
                           : abs >= 1_000 ? (value / 1_000, "k")
                           : (value, "");
        // One decimal keeps 0.5B and 0.6B apart.
        return scaled.ToString(unit.Length > 0 && Math.Abs(scaled) < 100 ? "N1" : "N0") + unit;
    }
}
