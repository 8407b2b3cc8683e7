/*
 * Drives the month grid from the shared MainViewModel. It listens to that model's property changes
 * and, depending on which property changed, rebuilds the day cells, reloads the month's
 * transactions or only reapplies daily balances. A rebuild fills whole weeks of cells, then loads
 * real and recurring transactions, filters them by the selected accounts, groups them by local day
 * and applies balances. Selection flows both ways: a cell callback sets SelectedDay, which writes
 * back to the main model. Dropping a transaction on a cell moves or copies it and then calls
 * _main.NotifyTransactionsChanged.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

public sealed record CalendarMonthMenuEntry(int Year, int Month, string Label, System.Windows.Input.ICommand SelectCommand);

public sealed record CalendarYearMenuEntry(int Year, IReadOnlyList<CalendarMonthMenuEntry> Months);

public partial class CalendarViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty]
    private int selectedDay;

    /// <summary>
    /// Number of years after the current year that the month picker offers. If today's year is Y,
    /// the menu ends at Y + 10.
    /// </summary>
    private const int PickerFutureYears = 10;

    public string MonthTitle => CalendarHelper.MonthName(_main.Year, _main.Month);

    public IReadOnlyList<CalendarYearMenuEntry> YearMenu { get; private set; } = Array.Empty<CalendarYearMenuEntry>();
    public ObservableCollection<CalendarDayCellViewModel> Days { get; } = new();
    public List<string> DayNames { get; } = new();

    public event Action<int>? RequestAddTransaction;
    public event Action<int>? RequestShowDetail;

    public CalendarViewModel(MainViewModel main)
    {
        _main = main;
        _main.PropertyChanged += OnMainPropertyChanged;

        for (var i = 0; i < 7; i++) DayNames.Add(CalendarHelper.DayName(i));

        // Sets the backing field directly rather than the property, so OnSelectedDayChanged does
        // not run before Days is filled and nothing is written back to _main.
        selectedDay = DayForMonth(_main.Year, _main.Month, _main.SelectedDay);
        BuildYearMenu();
        RebuildGrid();
    }

    private void OnMainPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // RebuildGrid marks IsSelected from SelectedDay, so the day is clamped to the new
            // month before the grid is rebuilt.
            case nameof(MainViewModel.Year) or nameof(MainViewModel.Month):
                OnPropertyChanged(nameof(MonthTitle));
                SelectedDay = DayForMonth(_main.Year, _main.Month, SelectedDay);
                RebuildGrid();
                break;
            // The year menu is rebuilt because its first year depends on
            // AmountsStore.Shared.ProjectStart. The cells are reloaded in place, without
            // rebuilding the grid.
            case nameof(MainViewModel.TransactionsVersion):
                BuildYearMenu();
                LoadMonthTransactions();
                break;
            case nameof(MainViewModel.SelectedAccountIds):
                LoadMonthTransactions();
                break;
            case nameof(MainViewModel.DailyBalancesVersion):
                RefreshDayTotals();
                break;
        }
    }

    [RelayCommand]
    private void PreviousMonth() => _main.ShowPreviousMonthCommand.Execute(null);

    [RelayCommand]
    private void NextMonth() => _main.ShowNextMonthCommand.Execute(null);

    [RelayCommand]
    private void ShowMonth(CalendarMonthMenuEntry? entry)
    {
        if (entry is null) return;
        _main.Year = entry.Year;
        _main.Month = entry.Month;
    }

    private void BuildYearMenu()
    {
        var today = DateTime.Today;
        // The menu starts at the earlier of the project start year and the current year.
        var firstYear = Math.Min(AmountsStore.Shared.ProjectStart.Year, today.Year);
        var lastYear = today.Year + PickerFutureYears;
        var years = new List<CalendarYearMenuEntry>(lastYear - firstYear + 1);
        for (var year = firstYear; year <= lastYear; year++)
        {
            var months = new List<CalendarMonthMenuEntry>(12);
            for (var m = 1; m <= 12; m++)
                months.Add(new CalendarMonthMenuEntry(year, m,
                    CalendarHelper.MonthNameOnly(m), ShowMonthCommand));
            years.Add(new CalendarYearMenuEntry(year, months));
        }
        YearMenu = years;
        OnPropertyChanged(nameof(YearMenu));
    }

    /// <summary>
    /// The current month always selects today's day, whatever preferredDay is. Otherwise
    /// preferredDay is clamped into 1 to the number of days in the month, and a non-positive value
    /// counts as 1. For example, 31 in a 30-day month gives 30.
    /// </summary>
    private static int DayForMonth(int year, int month, int preferredDay)
    {
        var now = DateTime.Now;
        if (year == now.Year && month == now.Month) return now.Day;
        var dim = CalendarHelper.GetTotalDaysInMonth(year, month);
        return Math.Max(1, Math.Min(preferredDay > 0 ? preferredDay : 1, dim));
    }

    private void RebuildGrid()
    {
        var year = _main.Year;
        var month = _main.Month;
        var weeks = CalendarHelper.NumberOfWeeksInMonth(year, month);
        var firstDay = CalendarHelper.GetFirstDayOfMonth(year, month);
        var daysInMonth = CalendarHelper.GetTotalDaysInMonth(year, month);

        Days.Clear();
        for (var i = 0; i < weeks * 7; i++)
        {
            // firstDay is the slot of day 1 in the first week. With firstDay 3, slot 0 gives day
            // -2 (out of range) and slot 3 gives day 1. Padding cells are still added, so the grid
            // always holds full weeks.
            var day = i - firstDay + 1;
            var inRange = day >= 1 && day <= daysInMonth;
            var cell = new CalendarDayCellViewModel(year, month, day, inRange, d =>
            {
                SelectedDay = d;
            }, d => RequestAddTransaction?.Invoke(d), d => RequestShowDetail?.Invoke(d), HandleDrop)
            {
                IsSelected = inRange && day == SelectedDay,
            };
            Days.Add(cell);
        }

        LoadMonthTransactions();
    }

    public void LoadMonthTransactions()
    {
        var year = _main.Year;
        var month = _main.Month;
        var days = CalendarHelper.GetTotalDaysInMonth(year, month);

        // Real transactions are queried by Unix seconds and recurring ones by yyyy-MM-dd strings,
        // covering the whole month.
        var start = CalendarHelper.UnixTimeDayStart(year, month, 1);
        var finish = CalendarHelper.UnixTimeDayFinish(year, month, days);
        var monthStart = $"{year:D4}-{month:D2}-01";
        var monthEnd = $"{year:D4}-{month:D2}-{days:D2}";

        // Real transactions in range + virtual (recurring) transactions for this month.
        var real = TransactionRepository.Transactions(start, finish);
        var virt = RecurringRepository.VirtualTransactionsForMonth(monthStart, monthEnd);
        IEnumerable<DataTransaction> all = [.. real, .. virt];

        // A null SelectedAccountIds means no filter, and an empty set shows nothing. Otherwise a
        // transaction is kept if its account is selected or, for a transfer, if its destination
        // account is.
        var ids = _main.SelectedAccountIds;
        if (ids is not null)
            all = ids.Count == 0
                ? Array.Empty<DataTransaction>()
                : all.Where(t => ids.Contains(t.AccountId) ||
                                 (t.Type == TransactionType.Transfer && ids.Contains(t.AccountToId)));

        // Groups by the local calendar day of each timestamp. A lookup returns an empty sequence
        // for days with no transactions.
        var grouped = all.ToLookup(t => DateTimeOffset.FromUnixTimeSeconds(t.DateTimeUnix).ToLocalTime().Day);

        foreach (var cell in Days)
            if (cell.IsVisible)
                cell.SetTransactions(grouped[cell.Day].OrderBy(t => t.DateTimeUnix));

        RefreshDayTotals();
    }

    private void RefreshDayTotals()
    {
        // Returns early when the grid is empty or was built for a different month than _main, so
        // one month's balances are never applied to another month's cells.
        if (Days.Count == 0 || Days[0].Year != _main.Year || Days[0].Month != _main.Month) return;
        var balances = _main.DailyBalances;
        foreach (var cell in Days)
        {
            if (!cell.IsVisible) continue;
            // Balances are indexed by day - 1. A day past the end of the list, or a null list,
            // gets null.
            cell.SetDayBalance(balances is not null && cell.Day <= balances.Count ? balances[cell.Day - 1] : null);
        }
    }

    private void HandleDrop(TransactionDragPayload payload, int day, bool copy)
    {
        var year = _main.Year;
        var month = _main.Month;
        var newUnix = CalendarHelper.UnixTimeDayStart(year, month, day);
        // Encodes the date as an integer yyyymmdd; day 7 of month 3 in year Y gives Y*10000 + 307.
        var newDateKey = year * 10000 + month * 100 + day;

        // A copy needs a source transaction; without one the method returns with no change and no
        // notification.
        if (copy)
        {
            if (payload.Source is not { } source) return;
            CopyTransaction(source, newUnix);
        }
        else if (payload.IsVirtual)
        {
            // A recurring (virtual) occurrence is moved by changing that occurrence's date under
            // its rule, not by editing a stored transaction.
            RecurringRepository.UpdateOccurrenceDate(payload.RuleId, payload.OccurrenceDate, newDateKey);
        }
        else
        {
            // A real transaction gets the start of the target day as its timestamp, so its
            // original time of day is replaced.
            TransactionRepository.UpdateTransactionDate(payload.TransactionId, newUnix);
        }

        _main.NotifyTransactionsChanged();
    }

    /// <summary>
    /// Inserts the transaction header first, because each copied item needs the new transaction's
    /// id. Every field except the date is copied from the source.
    /// </summary>
    private static void CopyTransaction(DataTransaction source, long newDateTime)
    {
        var t = new DataTransaction
        {
            Title = source.Title,
            DateTimeUnix = newDateTime,
            Comments = source.Comments,
            Payee = source.Payee,
            State = source.State,
            Type = source.Type,
            AccountId = source.AccountId,
            AccountToId = source.AccountToId,
            Amount = source.Amount,
            AmountTo = source.AmountTo,
        };
        var newId = TransactionRepository.InsertTransaction(t);

        foreach (var item in source.Items)
            TransactionRepository.InsertTrsItem(new DataTrsItem
            {
                TransactionId = newId,
                CategoryId = item.CategoryId,
                Name = item.Name,
                Amount = item.Amount,
            });
    }

    /// <summary>
    /// Pushes the value to the main model and re-marks selection, so only visible cells whose day
    /// equals value stay selected.
    /// </summary>
    partial void OnSelectedDayChanged(int value)
    {
        _main.SelectedDay = value;
        foreach (var cell in Days) cell.IsSelected = cell.IsVisible && cell.Day == value;
    }
}
