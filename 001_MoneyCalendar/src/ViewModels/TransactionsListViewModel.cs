using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Prop = Money_Calendar.Properties.Resources;

namespace Money_Calendar.ViewModels;

/// <summary>
/// The Transactions tab: the transactions of the chosen period in date order, planned occurrences
/// of recurring rules included as the calendar shows them, filtered by the shown accounts, status,
/// categories and a search text.
/// </summary>
public partial class TransactionsListViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    /// <summary>
    /// Category ids whose transactions are hidden; 0 stands for transactions without a category.
    /// </summary>
    private readonly HashSet<long> _hiddenCategoryIds = [];
    private readonly Dictionary<CategoryFilterOptionViewModel, long[]> _optionCategoryIds = [];

    public IReadOnlyList<KeyValuePair<ListPeriod, string>> Periods { get; } =
    [
        new(ListPeriod.ThisMonth, Prop.Option_ThisMonth),
        new(ListPeriod.LastThreeMonths, Prop.Option_LastThreeMonths),
        new(ListPeriod.ThisYear, Prop.Option_ThisYear),
        new(ListPeriod.AllTime, Prop.Option_AllTime),
    ];

    public IReadOnlyList<KeyValuePair<StatusFilter?, string>> Statuses { get; } =
    [
        new(null, Prop.Option_All),
        new(StatusFilter.Planned, Prop.Status_Scheduled),
        new(StatusFilter.Completed, Prop.Button_Done),
        new(StatusFilter.Overdue, Prop.Status_Overdue),
    ];

    public ObservableCollection<CategoryFilterOptionViewModel> CategoryOptions { get; } = [];
    public ObservableCollection<TransactionRowViewModel> Rows { get; } = [];
    public bool HasRows => Rows.Count > 0;

    [ObservableProperty] private ListPeriod _selectedPeriod = ListPeriod.ThisMonth;
    [ObservableProperty] private StatusFilter? _selectedStatus;
    [ObservableProperty] private string _searchText = "";

    public TransactionsListViewModel(MainViewModel main)
    {
        _main = main;
        _main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.TransactionsVersion))
                RebuildCategoryOptions();
            if (e.PropertyName is nameof(MainViewModel.TransactionsVersion) or nameof(MainViewModel.SelectedAccountIds))
                Refresh();
        };
        RebuildCategoryOptions();
        Refresh();
    }

    partial void OnSelectedPeriodChanged(ListPeriod value) => Refresh();
    partial void OnSelectedStatusChanged(StatusFilter? value) => Refresh();
    partial void OnSearchTextChanged(string value) => Refresh();

    /// <summary>
    /// Parents come with their children; a parent's check covers itself and its children and
    /// shows null while only some of them are shown.
    /// </summary>
    private void RebuildCategoryOptions()
    {
        CategoryOptions.Clear();
        _optionCategoryIds.Clear();
        var categories = DataCenter.Shared.Categories;
        foreach (var parent in categories.Where(c => c.ParentId == 0).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var children = categories.Where(c => c.ParentId == parent.Id).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            AddCategoryOption(parent.Name, false, [parent.Id, .. children.Select(c => c.Id)]);
            foreach (var child in children)
                AddCategoryOption(child.Name, true, [child.Id]);
        }
        AddCategoryOption(Prop.Option_NoCategory, false, [0]);
        SyncCategoryChecks();
    }

    private void AddCategoryOption(string label, bool isChild, long[] ids)
    {
        CategoryFilterOptionViewModel? option = null;
        option = new CategoryFilterOptionViewModel(label, isChild, () => ToggleCategories(option!));
        _optionCategoryIds[option] = ids;
        CategoryOptions.Add(option);
    }

    /// <summary>
    /// An option whose categories are all shown hides them all; otherwise it shows them all.
    /// </summary>
    private void ToggleCategories(CategoryFilterOptionViewModel option)
    {
        var ids = _optionCategoryIds[option];
        if (ids.Any(_hiddenCategoryIds.Contains))
            _hiddenCategoryIds.ExceptWith(ids);
        else
            _hiddenCategoryIds.UnionWith(ids);
        SyncCategoryChecks();
        Refresh();
    }

    private void SyncCategoryChecks()
    {
        foreach (var (option, ids) in _optionCategoryIds)
        {
            var hidden = ids.Count(_hiddenCategoryIds.Contains);
            option.IsChecked = hidden == 0 ? true : hidden == ids.Length ? false : null;
        }
    }

    public void Refresh()
    {
        var (real, planned) = LoadPeriod(SelectedPeriod, DateTime.Today);
        IEnumerable<DataTransaction> all = [.. real, .. planned];

        var ids = _main.SelectedAccountIds;
        // As in the calendar: null shows every account, an empty set none.
        if (ids is not null)
            all = all.Where(t => ids.Contains(t.AccountId) ||
                                 (t.Type == TransactionType.Transfer && ids.Contains(t.AccountToId)));
        if (SelectedStatus is { } status)
            all = all.Where(t => StatusOf(t) == status);
        if (_hiddenCategoryIds.Count > 0)
            all = all.Where(IsCategoryShown);
        var search = SearchText.Trim();
        if (search.Length > 0)
            all = all.Where(t => t.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                                 t.Payee.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                                 t.Comments.Contains(search, StringComparison.CurrentCultureIgnoreCase));

        Rows.Clear();
        DateTime? previousDay = null;
        foreach (var t in all.OrderBy(t => t.DateTimeUnix))
        {
            var day = DateTimeOffset.FromUnixTimeSeconds(t.DateTimeUnix).ToLocalTime().Date;
            Rows.Add(new TransactionRowViewModel(t) { ShowDateHeader = day != previousDay });
            previousDay = day;
        }
        OnPropertyChanged(nameof(HasRows));
    }

    /// <summary>
    /// The stored transactions of the period and the planned occurrences of recurring rules in it.
    /// </summary>
    private static (List<DataTransaction> Real, List<DataTransaction> Planned) LoadPeriod(ListPeriod period, DateTime today)
    {
        if (period == ListPeriod.AllTime)
            return (TransactionRepository.LoadTransactions(), RecurringRepository.VirtualTransactionsRange(0, 99991231));

        var (first, last) = period switch
        {
            ListPeriod.LastThreeMonths => (new DateTime(today.Year, today.Month, 1).AddMonths(-2),
                                           new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1)),
            ListPeriod.ThisYear => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
            _ => (new DateTime(today.Year, today.Month, 1), new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1)),
        };
        var real = TransactionRepository.Transactions(
            CalendarHelper.UnixTimeDayStart(first.Year, first.Month, first.Day),
            CalendarHelper.UnixTimeDayFinish(last.Year, last.Month, last.Day));
        var planned = RecurringRepository.VirtualTransactionsRange(
            first.Year * 10000 + first.Month * 100 + first.Day,
            last.Year * 10000 + last.Month * 100 + last.Day);
        return (real, planned);
    }

    /// <summary>
    /// Planned occurrences of recurring rules count as planned, as their status icon shows.
    /// </summary>
    private static StatusFilter StatusOf(DataTransaction t) => t.IsVirtual ? StatusFilter.Planned : t.State switch
    {
        TransactionState.Done => StatusFilter.Completed,
        TransactionState.Missed => StatusFilter.Overdue,
        _ => StatusFilter.Planned,
    };

    private bool IsCategoryShown(DataTransaction t) => t.Items.Count == 0
        ? !_hiddenCategoryIds.Contains(0)
        : t.Items.Any(i => !_hiddenCategoryIds.Contains(DataCenter.Shared.CategoryById(i.CategoryId) is null ? 0 : i.CategoryId));

    /// <summary>
    /// Marks a stored transaction done, or undone (missed when its day has passed).
    /// </summary>
    [RelayCommand]
    private void ToggleCompleted(TransactionRowViewModel? row)
    {
        if (row is null || row.IsVirtual) return;
        TransactionRepository.UpdateTransactionCompletion(row.Transaction, !row.IsCompleted);
        _main.NotifyTransactionsChanged();
    }

    /// <summary>
    /// Deletes the stored transactions among the rows. Planned occurrences of recurring rules are
    /// not transactions and are skipped; returns whether any was.
    /// </summary>
    public bool DeleteTransactions(IReadOnlyCollection<TransactionRowViewModel> rows)
    {
        var stored = rows.Where(r => !r.IsVirtual).ToList();
        foreach (var row in stored)
            TransactionRepository.DeleteTransaction(row.Transaction.Id);
        if (stored.Count > 0)
            _main.NotifyTransactionsChanged();
        return stored.Count < rows.Count;
    }
}
