/*
 * Holds the state of one calendar day cell. It keeps the date, the transaction rows and a total
 * line whose brush follows the sign of the numeric total. RecomputeTotal picks what that line
 * shows in a fixed order: the end-of-day balance when both it and a base currency exist; otherwise
 * empty text when there are no rows; otherwise per-currency sums when no base currency is set;
 * otherwise all rows converted to the base currency at this date and summed. The select, add,
 * detail and drop commands call the owner's callbacks with only the day number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Converters;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

public partial class CalendarDayCellViewModel : ObservableObject
{
    public int Year { get; }
    public int Month { get; }
    public int Day { get; }
    public bool IsVisible { get; }

    /// <summary>
    /// This is evaluated against the clock on every read and requires the cell to be visible.
    /// </summary>
    public bool IsToday
    {
        get
        {
            var now = DateTime.Now;
            return IsVisible && Year == now.Year && Month == now.Month && Day == now.Day;
        }
    }

    public ObservableCollection<TransactionRowViewModel> Transactions { get; } = new();

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string dayTotalText = "";

    [ObservableProperty]
    private bool isDragTargeted;

    /// <summary>
    /// Positive totals use the income brush and negative ones the expense brush. Zero, and any
    /// total with no single numeric value (such as the per-currency text), use the secondary brush.
    /// </summary>
    public Brush DayTotalBrush
    {
        get
        {
            if (_dayTotalValue is { } v)
            {
                if (v > 0) return AppColors.Income;
                if (v < 0) return AppColors.Expense;
            }
            return AppColors.Secondary;
        }
    }

    private readonly Action<int> _onSelect;
    private readonly Action<int> _onAddTransaction;
    private readonly Action<int> _onShowDetail;
    private readonly Action<TransactionDragPayload, int, bool> _onDrop;

    /// <summary>Balance at the end of this date, in the base currency.</summary>
    private double? _dayBalance;
    /// <summary>
    /// This is the number behind DayTotalText. It is null when the text is empty or is a list of
    /// amounts in several currencies.
    /// </summary>
    private double? _dayTotalValue;

    public CalendarDayCellViewModel(
        int year, int month, int day, bool isVisible,
        Action<int> onSelect, Action<int> onAddTransaction, Action<int> onShowDetail,
        Action<TransactionDragPayload, int, bool> onDrop)
    {
        Year = year;
        Month = month;
        Day = day;
        IsVisible = isVisible;
        _onSelect = onSelect;
        _onAddTransaction = onAddTransaction;
        _onShowDetail = onShowDetail;
        _onDrop = onDrop;
    }

    public void SetTransactions(IEnumerable<DataTransaction> dayTransactions)
    {
        Transactions.Clear();
        foreach (var t in dayTransactions) Transactions.Add(new TransactionRowViewModel(t));
        // The total is rebuilt after the rows are replaced, so the text always reflects the
        // current rows.
        RecomputeTotal();
    }

    /// <summary>
    /// Sets the balance at the end of the day, shown in the base currency when one is set.
    /// </summary>
    public void SetDayBalance(double? balance)
    {
        _dayBalance = balance;
        RecomputeTotal();
    }

    private void RecomputeTotal()
    {
        var baseCode = DataSettings.Shared.BaseCurrencyCode;
        // The balance wins over any row sums. For example, a balance of 1200 with a base code set
        // displays 1200 in that currency even on a day without transactions.
        if (_dayBalance is not null && !string.IsNullOrEmpty(baseCode))
        {
            SetTotal(CurrencyFormat.Format(_dayBalance.Value, baseCode), _dayBalance.Value);
            return;
        }

        if (Transactions.Count == 0)
        {
            SetTotal("", null);
            return;
        }

        // Constructing DateOnly throws for an impossible date. This point is reached only when the
        // cell has rows.
        var date = new DateOnly(Year, Month, Day);
        if (string.IsNullOrEmpty(baseCode))
        {
            // No base currency: group by native currency
            var byCurrency = new Dictionary<string, double>();
            foreach (var row in Transactions)
            {
                // Rows whose account cannot be found contribute nothing.
                if (DataCenter.Shared.AccountById(row.Transaction.AccountId) is { } account)
                {
                    // Each currency starts from 0. For example, USD income 50, USD expense 20 and
                    // EUR expense 10 give USD 30 and EUR -10, and the EUR part is listed first
                    // after sorting by code.
                    byCurrency[account.CurrencyCode] = byCurrency.GetValueOrDefault(account.CurrencyCode) + Signed(row);
                }
            }
            SetTotal(
                string.Join(" ", byCurrency.OrderBy(kv => kv.Key)
                    .Select(kv => CurrencyFormat.Format(kv.Value, kv.Key))),
                null);
            return;
        }

        // Converted at this date, summed in base
        double sum = 0;
        foreach (var row in Transactions)
        {
            if (DataCenter.Shared.AccountById(row.Transaction.AccountId) is { } account
                && AmountsStore.Shared.ToBase(Signed(row), account.CurrencyCode, date) is { } baseAmt)
            {
                sum += baseAmt;
            }
        }

        // A sum of exactly 0 is still shown as text, but with the secondary brush.
        SetTotal(CurrencyFormat.Format(sum, baseCode), sum);
    }

    /// <summary>
    /// Income adds to the day and expenses take from it; a transfer only moves money.
    /// </summary>
    private static double Signed(TransactionRowViewModel row) => row.Transaction.Type switch
    {
        TransactionType.Income => row.Total,
        TransactionType.Expense => -row.Total,
        _ => 0,
    };

        /// <summary>
        /// DayTotalBrush is computed from _dayTotalValue, so the value is stored first and the
        /// brush change is raised explicitly.
        /// </summary>
        private void SetTotal(string text, double? value)
    {
        _dayTotalValue = value;
        DayTotalText = text;
        OnPropertyChanged(nameof(DayTotalBrush));
    }

    [RelayCommand]
    private void Select() => _onSelect(Day);

    [RelayCommand]
    private void AddTransaction() => _onAddTransaction(Day);

    [RelayCommand]
    private void ShowDetail() => _onShowDetail(Day);

    /// <summary>
    /// The copy flag and the payload are passed through unchanged, together with this cell's day.
    /// </summary>
    public void HandleDrop(TransactionDragPayload payload, bool copy) =>
        _onDrop(payload, Day, copy);
}
