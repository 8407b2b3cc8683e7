/*
 * Backs a dialog that creates a transaction for one calendar day, or edits an existing one. Form
 * fields are observable properties, and their change notifications keep the computed properties
 * (CanSave, TotalAmount, FormattedTotal) and the Save command's enabled state current. LoadData
 * must run after construction: it loads accounts, categories and payees, and in edit mode it fills
 * the form from EditingTransaction. For transfers, three helpers keep the source amount, target
 * amount and exchange rate in step, and a flag stops target amounts written by code from feeding
 * back into the rate. Save writes the transaction and its item rows through TransactionRepository,
 * then raises Saved and CloseRequested.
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

// MVVM logic for the "New transaction" panel.
// MVVM logic for the transaction edit panel.
// Main difference: if EditingTransaction != null, we are in edit mode.
// The panel is initialized with existing data, on Save it calls UpdateTransaction
// instead of InsertTransaction, and replaces the transaction items.
namespace Money_Calendar.ViewModels
{
    public partial class AddEditTransactionViewModel : ObservableObject
    {
        /// <summary>
        /// The day the dialog was opened for. Only add mode reads it, both for the stored day-start
        /// timestamp and for the default Completed state; edit mode keeps the transaction's own
        /// date.
        /// </summary>
        private readonly int _year, _month, _day;

        // Null in add mode, existing DataTransaction in edit mode
        public DataTransaction? EditingTransaction { get; }

        // Events for an external host
        public event Action? Saved;
        /// <summary>
        /// Raised by Cancel, and by Save after Saved.
        /// </summary>
        public event Action? CloseRequested;

        /// <summary>
        /// Fixed for the dialog's lifetime, because EditingTransaction is set only in the
        /// constructor.
        /// </summary>
        public bool IsEditing => EditingTransaction != null;

        // Dynamic titles & button
        public string DialogTitle => IsEditing ? Properties.Resources.Title_EditTransaction : Properties.Resources.Title_NewTransaction;
        public string SaveButtonLabel => IsEditing ? Properties.Resources.Button_Save : Properties.Resources.Button_Create;

        // ── Basic form data ────────────────────────────────────

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FilteredCategories), nameof(CategoryPickerItems))]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyPropertyChangedFor(nameof(TotalAmount), nameof(FormattedTotal), nameof(IsTransfer), nameof(IsNotTransfer))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private TransactionType trsType;

        /// <summary>
        /// Runs on every TrsType change, including the one LoadData makes, so it can wipe category
        /// and split values that were set before it.
        /// </summary>
        partial void OnTrsTypeChanged(TransactionType value)
        {
            SelectedCategoryId = 0; // The categories depend on the type
            // Clearing the collection fires the constructor's CollectionChanged handler, which
            // refreshes the totals and split flags.
            SplitItems.Clear();
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private string title = "";

        /// <summary>
        /// The payee is picked by id, but it is persisted by name: Save looks up the name, and
        /// LoadData maps the stored name back to an id.
        /// </summary>
        [ObservableProperty] private long selectedPayeeId;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave), nameof(FormattedTotal))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private long selectedAccountId;
        /// <summary>
        /// A different account can mean a different currency, so the transfer rate is recomputed;
        /// FormattedTotal also follows this account's currency.
        /// </summary>
        partial void OnSelectedAccountIdChanged(long value) => RecalcExchangeRate();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private long selectedAccountToId;
        partial void OnSelectedAccountToIdChanged(long value) => RecalcExchangeRate();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private long selectedCategoryId;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave), nameof(TotalAmount), nameof(FormattedTotal))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private string amountText = "";
        /// <summary>
        /// Editing the source amount rescales the target amount with the current rate and leaves
        /// the rate unchanged.
        /// </summary>
        partial void OnAmountTextChanged(string value) => RecalcAmountTo();

        [ObservableProperty]
        private string commentsText = "";

        // Transfer currency fields

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private string amountToText = "";
        /// <summary>
        /// Typing the target amount recomputes the rate instead of the source amount. A target
        /// amount that RecalcAmountTo writes itself leaves the rate as it is.
        /// </summary>
        partial void OnAmountToTextChanged(string value) { if (!_recalculatingAmountTo) RecalcRateFromAmounts(); }
        /// <summary>
        /// Without this flag, every rescale would recompute the rate from rounded amounts. For
        /// example, 10 × 0.33333 is written as "3.33", and reading that back would turn the rate
        /// into 0.33300.
        /// </summary>
        private bool _recalculatingAmountTo;

        [ObservableProperty]
        private string exchangeRateText = "";

        /// <summary>
        /// LoadData overwrites this default in both modes.
        /// </summary>
        [ObservableProperty]
        private bool isCompleted = true;

        // ── Collections for UI bindings ──────────────────────────────

        public List<DataAccount> Accounts { get; private set; } = new();
        public List<DataCategory> Categories { get; private set; } = new();
        public List<DataPayee> Payees { get; private set; } = new();

        /// <summary>
        /// The constructor hooks this collection's changes so that edits inside individual items
        /// also update the totals.
        /// </summary>
        public ObservableCollection<TrsItemDraftViewModel> SplitItems { get; } = new();

        // ── Computed Properties ──────────────────────────────

        public bool IsTransfer => TrsType == TransactionType.Transfer;
        public bool IsNotTransfer => TrsType != TransactionType.Transfer;

        /// <summary>
        /// Keeps categories whose integer Type equals TrsType's enum value. The list is rebuilt on
        /// every read.
        /// </summary>
        public List<DataCategory> FilteredCategories
            => Categories.Where(c => c.Type == (int)TrsType).ToList();

        // Categories grouped (category / subcategories), see CategoryPickerItem.
        // Recalculated when Categories or the TrsType changes (FilteredCategories depends on both).
        public List<CategoryPickerItem> CategoryPickerItems
            => CategoryPickerBuilder.Build(FilteredCategories);

        /// <summary>
        /// True only when at least two split items carry different category ids.
        /// </summary>
        public bool IsCategoryMixed => SplitItems.Count > 0 && SplitItems.Select(i => i.CategoryId).Distinct().Count() > 1;
        public bool HasSplitItems => SplitItems.Count > 0;
        public bool NoSplitItems => SplitItems.Count == 0;

        public string SplitByItemsButtonLabel
            => HasSplitItems ? string.Format(Properties.Resources.Button_EditSplitItems, SplitItems.Count) : Properties.Resources.Button_SplitByItems;

        /// <summary>
        /// With no splits this is the selected category. When all split items share one category it
        /// is that id, and when they differ it is -1. For example, items in categories 5 and 5 give
        /// 5, while 5 and 7 give -1.
        /// </summary>
        public long EffectiveCategoryId
        {
            get
            {
                if (SplitItems.Count == 0) return SelectedCategoryId;
                var categoryIds = SplitItems.Select(i => i.CategoryId).Distinct().ToList();
                return categoryIds.Count == 1 ? categoryIds[0] : -1;
            }
        }

        /// <summary>
        /// As soon as any split item exists, the sum of the item amounts replaces AmountText.
        /// </summary>
        public double TotalAmount
        {
            get
            {
                if (SplitItems.Count > 0)
                    return SplitItems.Sum(i => i.Amount);
                return ParseAmount(AmountText);
            }
        }

        /// <summary>
        /// Transfers ignore split items and read the two text fields directly. Empty or unparsable
        /// text yields 0.
        /// </summary>
        public double TransferAmountFrom => ParseAmount(AmountText);
        public double TransferAmountTo => ParseAmount(AmountToText);

        /// <summary>
        /// Falls back to invariant two-decimal text when no account is selected or its id is not in
        /// Accounts, so 12.5 becomes "12.50".
        /// </summary>
        public string FormattedTotal
        {
            get
            {
                var acc = Accounts.FirstOrDefault(a => a.Id == SelectedAccountId);

                if (acc != null)
                    return CurrencyFormat.Format(TotalAmount, acc.CurrencyCode);
                else
                    return TotalAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// This is also SaveCommand's CanExecute. Every input it reads raises both CanSave and the
        /// command's notification when it changes, and so do the split handlers.
        /// </summary>
        public bool CanSave
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Title))
                    return false;

                // the account is mandatory for both regular and transfer transactions
                if (SelectedAccountId == 0)
                    return false;

                // Only the target account and a positive source amount are required here. An empty
                // target amount is saved as 0.
                if (TrsType == TransactionType.Transfer)
                {
                    return SelectedAccountToId != 0 && TransferAmountFrom > 0;
                }
                else
                {
                    // With splits, each item needs a category, so one item left at 0 blocks saving
                    // even when the total is positive.
                    if (TotalAmount <= 0) return false;
                    if (HasSplitItems)
                        return SplitItems.All(i => i.CategoryId != 0);
                    return SelectedCategoryId != 0;
                }
            }
        }

        // ── Constructor ────────────────────────────────────────────

        public AddEditTransactionViewModel(int year, int month, int day, DataTransaction? editingTransaction = null)
        {
            _year = year;
            _month = month;
            _day = day;
            EditingTransaction = editingTransaction;

            // Hooks PropertyChanged on added items and unhooks it from removed ones. It then
            // refreshes every property derived from the collection.
            SplitItems.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (TrsItemDraftViewModel it in e.NewItems)
                        it.PropertyChanged += OnSplitItemPropertyChanged;
                if (e.OldItems != null)
                    foreach (TrsItemDraftViewModel it in e.OldItems)
                        it.PropertyChanged -= OnSplitItemPropertyChanged;

                OnPropertyChanged(nameof(TotalAmount));
                OnPropertyChanged(nameof(FormattedTotal));
                OnPropertyChanged(nameof(CanSave));
                // The command does not re-query CanExecute on property notifications alone, so it
                // is told explicitly.
                SaveCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(IsCategoryMixed));
                OnPropertyChanged(nameof(EffectiveCategoryId));
                OnPropertyChanged(nameof(HasSplitItems));
                OnPropertyChanged(nameof(NoSplitItems));
                OnPropertyChanged(nameof(SplitByItemsButtonLabel));
            };
        }

        // One of the split items has changed (category or amount) - recalculate the total.
        private void OnSplitItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only category and amount changes affect totals and category state, so other item
            // properties, such as Name, are ignored.
            if (e.PropertyName != nameof(TrsItemDraftViewModel.CategoryId)
                && e.PropertyName != nameof(TrsItemDraftViewModel.AmountText))
                return;

            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(FormattedTotal));
            OnPropertyChanged(nameof(CanSave));
            SaveCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(IsCategoryMixed));
            OnPropertyChanged(nameof(EffectiveCategoryId));
        }

        // ── Loading ───────────────────────────────────────────────

        public void LoadData()
        {
            // The lists are replaced rather than mutated, and List raises no change events, so the
            // notifications below are raised by hand.
            Accounts = AccountRepository.LoadAccounts();
            Categories = CategoryRepository.LoadCategories();
            Payees = PayeeRepository.LoadPayees();

            OnPropertyChanged(nameof(Accounts));
            OnPropertyChanged(nameof(Categories));
            OnPropertyChanged(nameof(Payees));
            // FilteredCategories and CategoryPickerItems are derived from Categories, which has no
            // generated notification.
            OnPropertyChanged(nameof(FilteredCategories));
            OnPropertyChanged(nameof(CategoryPickerItems));

            var t = EditingTransaction;
            if (t != null)
            {
                // TrsType is assigned first because its change handler resets the category and
                // clears the splits. Assigning it later would wipe the values loaded below.
                TrsType       = t.Type;
                Title         = t.Title;
                // Matches the payee by stored name and falls back to 0 when no payee has that
                // name.
                SelectedPayeeId = Payees.FirstOrDefault(p => p.Name == t.Payee)?.Id ?? 0;
                SelectedAccountId   = t.AccountId;
                // This can trigger RecalcExchangeRate, which writes today's rate from the store.
                // The stored amounts assigned below then override that result.
                SelectedAccountToId = t.AccountToId;
                CommentsText  = t.Comments;
                IsCompleted   = t.State == TransactionState.Done;

                if (t.Type == TransactionType.Transfer)
                {
                    // Setting AmountText rescales AmountToText with whatever rate is present. The
                    // next line restores the stored target amount, and its change handler derives
                    // the rate from the two stored amounts.
                    AmountText   = t.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    AmountToText = t.AmountTo.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    // Sets the rate from the stored amounts, guarded against zero. For example,
                    // 100 to 92.5 gives "0.92500".
                    if (t.Amount > 0 && t.AmountTo > 0)
                        ExchangeRateText = (t.AmountTo / t.Amount).ToString("F5", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    // Two or more items load as splits. One item, or none, loads as a single
                    // category plus the transaction amount.
                    if (t.Items.Count > 1)
                    {
                        foreach (var item in t.Items)
                        {
                            SplitItems.Add(new TrsItemDraftViewModel
                            {
                                CategoryId = item.CategoryId,
                                Name       = item.Name,
                                AmountText = item.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                            });
                        }
                    }
                    else
                    {
                        // With no items the category is 0, which keeps CanSave false until the
                        // user picks one.
                        SelectedCategoryId = t.Items.FirstOrDefault()?.CategoryId ?? 0;
                        AmountText = t.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            else
            {
                // Unchecking "Completed" schedules the transaction; a future date defaults to scheduled.
                IsCompleted = CalendarHelper.DateAt(_year, _month, _day) <= DateTime.Now;
            }
        }

        // ── Helpers ─────────────────────────────────────────────

        private static double ParseAmount(string text)
            => double.TryParse(text.Replace(',', '.'),
                               System.Globalization.NumberStyles.Any,
                               System.Globalization.CultureInfo.InvariantCulture,
                               out var v) ? v : 0;

        // Uses the application-wide exchange rate store (AmountsStore.Shared).
        private void RecalcExchangeRate()
        {
            // Works only for transfers where both account ids resolve to loaded accounts;
            // otherwise the existing rate text stays.
            if (TrsType != TransactionType.Transfer) return;
            if (SelectedAccountId == 0 || SelectedAccountToId == 0) return;
            var from = Accounts.FirstOrDefault(a => a.Id == SelectedAccountId);
            var to   = Accounts.FirstOrDefault(a => a.Id == SelectedAccountToId);
            if (from == null || to == null) return;

            // Uses today's rates from the shared store, not rates for the transaction's date.
            var today = DateOnly.FromDateTime(DateTime.Now);
            double fromRate = AmountsStore.Shared.Rate(from.CurrencyCode, today);
            double toRate   = AmountsStore.Shared.Rate(to.CurrencyCode, today);

            // A NaN rate from the store, or a non-positive target rate, leaves the previous rate
            // untouched.
            if (double.IsNaN(fromRate) || double.IsNaN(toRate) || toRate <= 0) return;
            // Source units per target unit; for example, fromRate 1.0 and toRate 0.5 give 2.00000.
            double currencyRate = fromRate / toRate;

            ExchangeRateText = currencyRate.ToString("F5", System.Globalization.CultureInfo.InvariantCulture);
            RecalcAmountTo();
        }

        /// <summary>
        /// Target amount = source amount × rate, rounded to two decimals, so 100 × 0.925 gives
        /// "92.50". It does nothing when either value is non-positive or unparsable, and the old
        /// target stays.
        /// </summary>
        private void RecalcAmountTo()
        {
            double rate = ParseAmount(ExchangeRateText);
            if (rate <= 0 || TransferAmountFrom <= 0) return;

            // The flag is cleared in finally, so an exception cannot leave the rate permanently
            // frozen.
            _recalculatingAmountTo = true;
            try { AmountToText = (TransferAmountFrom * rate).ToString("F2", System.Globalization.CultureInfo.InvariantCulture); }
            finally { _recalculatingAmountTo = false; }
        }

        /// <summary>
        /// Inverse of RecalcAmountTo: rate = target / source, to five decimals. It does not call
        /// RecalcAmountTo, so the two helpers cannot loop.
        /// </summary>
        private void RecalcRateFromAmounts()
        {
            if (TransferAmountFrom <= 0 || TransferAmountTo <= 0) return;
            ExchangeRateText = (TransferAmountTo / TransferAmountFrom).ToString("F5", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ── Commands ──────────────────────────────────────────────

        [RelayCommand]
        private void AddSplitItem() => SplitItems.Add(new TrsItemDraftViewModel { CategoryId = SelectedCategoryId });

        /// <summary>
        /// Removing the last item returns the form to single-category mode, where
        /// SelectedCategoryId and AmountText apply again. New items added by the command above
        /// start with the selected category.
        /// </summary>
        [RelayCommand]
        private void RemoveSplitItem(TrsItemDraftViewModel item) => SplitItems.Remove(item);

        [RelayCommand]
        private void Cancel() => CloseRequested?.Invoke();

        /// <summary>
        /// The attribute wires CanSave as the command's enabled state.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        private void Save()
        {
            // Checked again because Save can also run through a direct call, not only through the
            // bound command.
            if (!CanSave) return;

            // A payee id that matches nothing, including 0, is stored as an empty name.
            var payee = Payees.FirstOrDefault(p => p.Id == SelectedPayeeId)?.Name ?? "";
            var state = IsCompleted ? TransactionState.Done : TransactionState.Planned;

            if (EditingTransaction != null)
            {
                // Edit mode
                var t = EditingTransaction;
                // Both edit branches keep the original timestamp and recurring rule id, and change
                // only the form-driven fields.
                if (TrsType == TransactionType.Transfer)
                {
                    TransactionRepository.UpdateTransaction(new DataTransaction
                    {
                        Id          = t.Id,
                        Title       = Title.Trim(),
                        // keep the original date
                        DateTimeUnix= t.DateTimeUnix,
                        Comments    = CommentsText,
                        Payee       = payee,
                        State       = state,
                        Type        = TrsType,
                        AccountId   = SelectedAccountId,
                        AccountToId = SelectedAccountToId,
                        Amount      = TransferAmountFrom,
                        AmountTo    = TransferAmountTo,
                        RecurringRuleId = t.RecurringRuleId
                    });
                    // Transfers store no TrsItems rows, so the items of an expense or income
                    // turned into a transfer are dropped.
                    TransactionRepository.DeleteTrsItems(t.Id);
                }
                else
                {
                    // The total is read once, so the transaction amount and the single item row
                    // written later get the same value.
                    double total = TotalAmount;
                    TransactionRepository.UpdateTransaction(new DataTransaction
                    {
                        Id          = t.Id,
                        Title       = Title.Trim(),
                        DateTimeUnix= t.DateTimeUnix,
                        Comments    = CommentsText,
                        Payee       = payee,
                        State       = state,
                        Type        = TrsType,
                        AccountId   = SelectedAccountId,
                        AccountToId = 0,
                        Amount      = total,
                        AmountTo    = 0,
                        RecurringRuleId = t.RecurringRuleId
                    });
                    // We replace TrsItems entirely, so this stays correct whether categories/splits changed or not.
                    TransactionRepository.DeleteTrsItems(t.Id);
                    // The items were deleted just above, so this writes the complete new set.
                    InsertItems(t.Id, total);
                }
            }
            else
            {
                // Add mode
                long dateUnix = CalendarHelper.UnixTimeDayStart(_year, _month, _day);

                // In add mode the stored date is the start of the constructor's day. A new
                // transfer writes no item rows, so the returned id is not needed.
                if (TrsType == TransactionType.Transfer)
                {
                    TransactionRepository.InsertTransaction(new DataTransaction
                    {
                        Title       = Title.Trim(),
                        DateTimeUnix= dateUnix,
                        Comments    = CommentsText,
                        Payee       = payee,
                        State       = state,
                        Type        = TrsType,
                        AccountId   = SelectedAccountId,
                        AccountToId = SelectedAccountToId,
                        Amount      = TransferAmountFrom,
                        AmountTo    = TransferAmountTo,
                    });
                }
                else
                {
                    double total = TotalAmount;
                    // The new row's id links the item rows that follow.
                    long trsId = TransactionRepository.InsertTransaction(new DataTransaction
                    {
                        Title       = Title.Trim(),
                        DateTimeUnix= dateUnix,
                        Comments    = CommentsText,
                        Payee       = payee,
                        State       = state,
                        Type        = TrsType,
                        AccountId   = SelectedAccountId,
                        AccountToId = 0,
                        Amount      = total,
                        AmountTo    = 0,
                    });

                    // Item rows are written only after the transaction row exists.
                    InsertItems(trsId, total);
                }
            }

            // Saved fires before CloseRequested.
            Saved?.Invoke();
            CloseRequested?.Invoke();
        }

        // TrsItems rows for a (new or fully-replaced) transaction: one per split entry, or a single
        // row with the selected category and the total when the transaction isn't split.
        private void InsertItems(long transactionId, double total)
        {
            // An unsplit transaction gets one unnamed row with the selected category and the full
            // total.
            if (SplitItems.Count == 0)
            {
                TransactionRepository.InsertTrsItem(new DataTrsItem
                {
                    TransactionId = transactionId,
                    CategoryId    = SelectedCategoryId,
                    Name          = "",
                    Amount        = total,
                });
                return;
            }

            // Split amounts add up to the transaction amount, because TotalAmount is the sum of
            // these same items.
            foreach (var it in SplitItems)
            {
                TransactionRepository.InsertTrsItem(new DataTrsItem
                {
                    TransactionId = transactionId,
                    CategoryId    = it.CategoryId,
                    Name          = it.Name,
                    Amount        = it.Amount,
                });
            }
        }
    }
}
