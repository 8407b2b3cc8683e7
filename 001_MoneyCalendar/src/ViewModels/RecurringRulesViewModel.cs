/*
 * Backs the editor for recurring transaction rules: it lists the stored rules, loads the selected
 * one into the form fields, and writes the form back through RecurringRepository on save or
 * delete. Selecting a rule fills the form; StartAdding empties it for a new rule; both are
 * mutually exclusive through IsAdding and SelectedRule. After any change the rule list is
 * reloaded, the previous selection is found again by Id, and the main view model is told that
 * transactions changed. Users who are not Pro are blocked from adding past the free rule limit,
 * and RequestShowUpgrade is raised instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Prop = Money_Calendar.Properties.Resources;

namespace Money_Calendar.ViewModels;

public partial class RecurringRulesViewModel : ObservableObject
{
    /// <summary>
    /// Pairs each frequency with its localized label for the frequency picker.
    /// </summary>
    public static readonly List<KeyValuePair<RecurrenceFrequency, string>> FrequencyOptions =
    [
        new(RecurrenceFrequency.Daily,   Prop.Option_Daily),
        new(RecurrenceFrequency.Weekly,  Prop.Option_Weekly),
        new(RecurrenceFrequency.Monthly, Prop.Option_Monthly),
        new(RecurrenceFrequency.Yearly,  Prop.Option_Yearly),
    ];
    /// <summary>
    /// Amounts are formatted and parsed with the invariant culture so the decimal separator is
    /// always a dot, whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    private readonly MainViewModel _main;
    /// <summary>
    /// True only while LoadData rebuilds Rules, so a selection reset to null during the rebuild
    /// does not wipe the form.
    /// </summary>
    private bool _reloading;

    public RecurringRulesViewModel(MainViewModel main)
    {
        _main = main;
        // Pro status changes whether the free limit applies, so the limit flag and the add command
        // are re-evaluated.
        _main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.IsPro)) return;
            OnPropertyChanged(nameof(AtFreeLimit));
            StartAddingCommand.NotifyCanExecuteChanged();
        };

        Accounts   = AccountRepository.LoadAccounts();
        Categories = CategoryRepository.LoadCategories();
        Payees     = PayeeRepository.LoadPayees();

        LoadData();
    }

    public ObservableCollection<DataRecurringRule> Rules { get; } = [];
    public List<DataAccount>   Accounts   { get; private set; } = [];
    public List<DataCategory> Categories { get; private set; } = [];
    /// <summary>
    /// Rebuilt on every read from the current FType, so switching between expense and income swaps
    /// the category list.
    /// </summary>
    public List<CategoryPickerItem> CategoryPickerItems =>
        CategoryPickerBuilder.Build(Categories.Where(c => c.Type == (int)FType));
    public List<DataPayee>    Payees      { get; private set; } = [];

    [ObservableProperty] private DataRecurringRule? _selectedRule;
    [ObservableProperty] private bool _isAdding;

    public bool IsFormVisible => SelectedRule != null || IsAdding;
    /// <summary>Free limit of building up to 5 recurring rules</summary>
    public bool AtFreeLimit => !_main.IsPro && Rules.Count >= FeatureAccessService.FreeRecurringRuleLimit;
    public string FormTitle => IsAdding ? Prop.Title_NewRecurringTransaction : (SelectedRule?.Title ?? "");
    public bool CanDelete => SelectedRule != null;

    // Form fields
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _fTitle = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CategoryPickerItems))]
    [NotifyPropertyChangedFor(nameof(FIsTransfer))][NotifyPropertyChangedFor(nameof(FIsNotTransfer))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private TransactionType _fType = TransactionType.Expense;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private long _fAccountId;
    [ObservableProperty] private long _fAccountToId;
    [ObservableProperty] private long _fCategoryId;
    [ObservableProperty] private long _fPayeeId;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _fAmount = "";
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _fAmountTo = "";

    [ObservableProperty] private RecurrenceFrequency _fFrequency = RecurrenceFrequency.Monthly;
    [ObservableProperty] private long _fInterval = 1;
    [ObservableProperty] private DateTime _fStartDate = DateTime.Today;
    [ObservableProperty] private bool _fHasEndDate;
    [ObservableProperty] private DateTime _fEndDate = DateTime.Today;

    public bool FIsTransfer    => FType == TransactionType.Transfer;
    public bool FIsNotTransfer => FType != TransactionType.Transfer;
    /// <summary>
    /// Amounts must parse above zero; a transfer needs both amounts. For example "12,50" parses as
    /// 12.5 and passes, while "abc" parses as 0 and fails.
    /// </summary>
    public bool CanSave =>
        !string.IsNullOrWhiteSpace(FTitle)
        && FAccountId != 0
        && ParseAmount(FAmount) > 0
        && (FType != TransactionType.Transfer || ParseAmount(FAmountTo) > 0);

    /// <summary>Raised when a feature exceeds the free limit.</summary>
    public event Action? RequestShowUpgrade;

    public void LoadData()
    {
        // Captured before Clear because the old rule objects are replaced by freshly loaded ones.
        var keepId = SelectedRule?.Id ?? 0;
        _reloading = true;
        Rules.Clear();
        foreach (var r in RecurringRepository.LoadAll()) Rules.Add(r);
        _reloading = false;
        // AtFreeLimit depends on Rules.Count, which raises no notification of its own.
        OnPropertyChanged(nameof(AtFreeLimit));

        // Reselects by Id among the new instances; if the rule no longer exists the selection
        // becomes null.
        if (keepId != 0)
            SelectedRule = Rules.FirstOrDefault(r => r.Id == keepId);
    }

    /// <summary>Reloads accounts, categories and payees (preserving selection).</summary>
    public void RefreshReferenceData()
    {
        Accounts   = AccountRepository.LoadAccounts();
        Categories = CategoryRepository.LoadCategories();
        Payees     = PayeeRepository.LoadPayees();
        OnPropertyChanged(nameof(Accounts));
        OnPropertyChanged(nameof(Categories));
        OnPropertyChanged(nameof(Payees));
        OnPropertyChanged(nameof(CategoryPickerItems));
        // The lists are new objects, so the Id properties are re-raised for the pickers to find
        // their items again.
        RestorePickerSelections();
    }

    /// <summary>Restores picker bindings after list replacement.</summary>
    private void RestorePickerSelections()
    {
        OnPropertyChanged(nameof(FAccountId));
        OnPropertyChanged(nameof(FAccountToId));
        OnPropertyChanged(nameof(FCategoryId));
        OnPropertyChanged(nameof(FPayeeId));
    }

    private void ClearFields()
    {
        FTitle = "";
        FType = TransactionType.Expense;
        // Zero means nothing selected; CanSave rejects an account Id of 0.
        FAccountId = FAccountToId = FCategoryId = FPayeeId = 0;
        FAmount = FAmountTo = "";
        FFrequency = RecurrenceFrequency.Monthly;
        FInterval = 1;
        FStartDate = DateTime.Today;
        FHasEndDate = false;
        FEndDate = DateTime.Today;
    }

    [RelayCommand]
    private void StartAdding()
    {
        // At the limit the upgrade prompt is shown and the form stays closed.
        if (AtFreeLimit) { RequestShowUpgrade?.Invoke(); return; }
        SelectedRule = null;
        IsAdding = true;
        ClearFields();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        SelectedRule = null;
        IsAdding = false;
        ClearFields();
    }

    partial void OnSelectedRuleChanged(DataRecurringRule? value)
    {
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
        DeleteCommand.NotifyCanExecuteChanged();

        if (value == null)
        {
            // Fields are kept when switching into add mode or while the list reloads; otherwise
            // deselecting empties the form.
            if (!IsAdding && !_reloading) ClearFields();
            return;
        }

        IsAdding = false;
        FTitle = value.Title;
        FType = value.Type;
        FAccountId = value.AccountId;
        FAccountToId = value.AccountToId;
        FCategoryId = value.CategoryId;
        // Rules store the payee by name; the first payee with that name supplies the Id, or 0 if
        // none matches.
        FPayeeId = Payees.FirstOrDefault(p => p.Name == value.Payee)?.Id ?? 0;
        // For example 12.5 shows as "12.50"; a zero amount shows as an empty field.
        FAmount = value.Amount > 0 ? value.Amount.ToString("F2", Invariant) : "";
        FAmountTo = value.AmountTo > 0 ? value.AmountTo.ToString("F2", Invariant) : "";
        FFrequency = value.Frequency;
        FInterval = value.Interval;
        // A missing or unparseable date falls back to today.
        FStartDate = CalendarHelper.TryParseIsoDate(value.StartDate, out var start) ? start : DateTime.Today;
        // An empty EndDate string means the rule has no end date.
        FHasEndDate = !string.IsNullOrEmpty(value.EndDate);
        FEndDate = CalendarHelper.TryParseIsoDate(value.EndDate, out var end) ? end : DateTime.Today;
        RestorePickerSelections();
    }

    partial void OnIsAddingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
    }

    /// <summary>
    /// Commas become dots before parsing, so "3,5" gives 3.5, but "1,234.5" becomes "1.234.5",
    /// fails, and gives 0.
    /// </summary>
    private static double ParseAmount(string text) =>
        double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Any, Invariant, out var v) ? v : 0;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Guards direct calls that bypass the command's CanExecute.
        if (!CanSave) return;
        // The limit is checked again here for new rules, since Pro status or the count may have
        // changed after the form opened.
        if (IsAdding && AtFreeLimit) { RequestShowUpgrade?.Invoke(); return; }

        // Transfers keep the destination account and drop category and payee; other types do the
        // reverse.
        var rule = new DataRecurringRule
        {
            Id = IsAdding ? 0 : (SelectedRule?.Id ?? 0),
            Title = FTitle.Trim(),
            Type = FType,
            AccountId = FAccountId,
            AccountToId = FType == TransactionType.Transfer ? FAccountToId : 0,
            CategoryId = FType == TransactionType.Transfer ? 0 : FCategoryId,
            Amount = ParseAmount(FAmount),
            AmountTo = ParseAmount(FAmountTo),
            Comments = "",
            Payee = FType == TransactionType.Transfer ? "" : (Payees.FirstOrDefault(p => p.Id == FPayeeId)?.Name ?? ""),
            Frequency = FFrequency,
            Interval = FInterval,
            StartDate = CalendarHelper.ToIsoDate(FStartDate),
            EndDate = FHasEndDate ? CalendarHelper.ToIsoDate(FEndDate) : "",
        };

        if (IsAdding)
        {
            var newId = RecurringRepository.Insert(rule);
            // The new Id is set on the rule before its cache is regenerated.
            rule.Id = newId;
            RecurringRepository.RegenerateCache(rule);
            LoadData();
            // Leaving add mode and then selecting the inserted rule reopens it in the form as an
            // edit.
            IsAdding = false;
            SelectedRule = Rules.FirstOrDefault(r => r.Id == newId);
        }
        else
        {
            // Held before LoadData replaces the list, so the old schedule can be compared with the
            // saved one.
            var previous = SelectedRule;
            RecurringRepository.Update(rule);
            // Only schedule changes trigger regeneration; edits to title, amount or payee leave
            // the cache as it is.
            if (previous == null || ScheduleChanged(previous, rule))
                RecurringRepository.RegenerateCache(rule);
            LoadData();
        }
        _main.NotifyTransactionsChanged();
    }

    /// <summary>
    /// Dates are compared as ISO strings, so equal dates give equal strings.
    /// </summary>
    private static bool ScheduleChanged(DataRecurringRule previous, DataRecurringRule updated) =>
        previous.Frequency != updated.Frequency
        || previous.Interval != updated.Interval
        || previous.StartDate != updated.StartDate
        || previous.EndDate != updated.EndDate;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        // Kept locally because SelectedRule is cleared before the reload.
        var rule = SelectedRule;
        if (rule == null) return;
        RecurringRepository.Delete(rule.Id);
        // Clearing first makes LoadData see no Id to reselect.
        SelectedRule = null;
        LoadData();
        _main.NotifyTransactionsChanged();
    }
}
