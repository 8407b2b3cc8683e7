using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;

namespace Money_Calendar.ViewModels;

public partial class AccountsSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Labels for the account type picker, in the enum's order.
    /// </summary>
    public static readonly List<KeyValuePair<AccountType, string>> AccountTypeOptions =
    [
        new(AccountType.Cash,       Properties.Resources.Option_AccountCash),
        new(AccountType.DebitCard,  Properties.Resources.Option_AccountDebitCard),
        new(AccountType.CreditCard, Properties.Resources.Option_AccountCreditCard),
        new(AccountType.Savings,    Properties.Resources.Option_AccountSavings),
        new(AccountType.Checking,   Properties.Resources.Option_AccountChecking),
    ];

    /// <summary>
    /// Rebuilt from the repository on every load, so item instances are replaced after each save or
    /// delete.
    /// </summary>
    public ObservableCollection<DataAccount> Items { get; } = [];

    /// <summary>
    /// Read once; the form stores the picked currency's code.
    /// </summary>
    public List<DataCurrency> Currencies { get; }

    [ObservableProperty]
    public partial DataAccount? SelectedItem { get; set; }

    [ObservableProperty]
    public partial bool IsAdding { get; set; }

    [ObservableProperty]
    public partial bool IsSelectedInUse { get; set; }

    public bool IsFormVisible => SelectedItem != null || IsAdding;
    public string FormTitle => IsAdding
        ? Properties.Resources.Title_NewAccount
        : (SelectedItem?.Name ?? "");
    public bool HasNameError => !string.IsNullOrEmpty(NameError);
    public bool CanSave => !string.IsNullOrWhiteSpace(FName) && !string.IsNullOrWhiteSpace(FCurrencyCode) && !HasNameError;
    public bool CanDelete => SelectedItem != null && !IsSelectedInUse;

    public AccountsSettingsViewModel()
    {
        Currencies = CurrencyRepository.LoadCurrencies();
        LoadData();
    }

    public void LoadData()
    {
        Items.Clear();
        foreach (var item in AccountRepository.LoadAccounts())
            Items.Add(item);
        ValidateName();
    }

    /// <summary>
    /// Account names are unique ignoring case (CSV import maps accounts by name); the account being
    /// edited may keep its own name in another case.
    /// </summary>
    private void ValidateName()
    {
        var currentId = IsAdding ? null : SelectedItem?.Id;
        var dup = Items.Any(a => a.Id != currentId && string.Equals(a.Name, FName.Trim(), StringComparison.OrdinalIgnoreCase));
        NameError = dup ? Properties.Resources.Text_AccountNameExists : "";
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string FName { get; set; } = "";
    partial void OnFNameChanged(string value) => ValidateName();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(HasNameError))]
    public partial string NameError { get; set; } = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string FCurrencyCode { get; set; } = "";

    /// <summary>
    /// A blank icon is saved as the default icon of the account type.
    /// </summary>
    [ObservableProperty]
    public partial string FIcon { get; set; } = "";

    [ObservableProperty]
    public partial AccountType FAccountType { get; set; }

    /// <summary>
    /// A new account starts in the main currency when that currency is in the list, else in the
    /// first one.
    /// </summary>
    private string DefaultCurrencyCode() =>
        Currencies.FirstOrDefault(c => c.Code == DataSettings.Shared.BaseCurrencyCode)?.Code
        ?? Currencies.FirstOrDefault()?.Code
        ?? "";

    private void ClearFields()
    {
        FName = ""; FCurrencyCode = ""; FIcon = ""; FAccountType = AccountType.Cash;
    }

    [RelayCommand]
    private void StartAdding()
    {
        SelectedItem = null;
        IsAdding = true;
        ClearFields();
        FCurrencyCode = DefaultCurrencyCode();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        SelectedItem = null;
        IsAdding = false;
        ClearFields();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Guards direct calls that bypass the command's CanExecute check.
        if (!CanSave) return;

        var icon = string.IsNullOrWhiteSpace(FIcon) ? FAccountType.Icon() : FIcon.Trim();
        if (IsAdding)
        {
            var newId = AccountRepository.Insert(new DataAccount
            {
                Name = FName.Trim(),
                CurrencyCode = FCurrencyCode,
                Icon = icon,
                AccountType = FAccountType
            });
            LoadData();
            SelectedItem = Items.FirstOrDefault(x => x.Id == newId);
            IsAdding = false;
        }
        else if (SelectedItem is { } sel)
        {
            var id = sel.Id;
            sel.Name = FName.Trim();
            sel.CurrencyCode = FCurrencyCode;
            sel.Icon = icon;
            sel.AccountType = FAccountType;
            AccountRepository.Update(sel);
            // Reloading replaces the instances, so the selection is found again by id.
            LoadData();
            SelectedItem = Items.FirstOrDefault(x => x.Id == id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        // Rechecks the in-use flag so an account that transactions or rules use is never deleted.
        if (SelectedItem is not { } sel || IsSelectedInUse) return;
        AccountRepository.Delete(sel.Id);
        SelectedItem = null;
        LoadData();
    }

    partial void OnSelectedItemChanged(DataAccount? value)
    {
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
        IsSelectedInUse = value != null && AccountRepository.IsInUse(value.Id);
        DeleteCommand.NotifyCanExecuteChanged();
        if (value == null)
        {
            // Clearing the selection while adding must keep the fields the user is typing into.
            if (!IsAdding) ClearFields();
            return;
        }
        // Selecting an existing item leaves add mode before the form is filled from it.
        IsAdding = false;
        FName = value.Name;
        FCurrencyCode = value.CurrencyCode;
        FIcon = value.Icon;
        FAccountType = value.AccountType;
        ValidateName();
    }

    partial void OnIsAddingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
    }
}
