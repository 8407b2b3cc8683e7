/*
 * Lets the user browse, add, edit and delete currencies stored through CurrencyRepository, using
 * one form bound to FCode, FName and FSymbol. Selecting an item copies its values into the form
 * and checks whether its code is in use; StartAdding clears the selection and enters add mode
 * instead. Save inserts or updates, then refills Items from the repository and reselects the
 * record by Id. Delete is refused while the selected currency is in use.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;

namespace Money_Calendar.ViewModels;

public partial class CurrenciesSettingsViewModel : ObservableObject
{
    public ObservableCollection<DataCurrency> Items { get; } = [];

    [ObservableProperty]
    public partial DataCurrency? SelectedItem { get; set; }

    [ObservableProperty]
    public partial bool IsAdding { get; set; }

    [ObservableProperty]
    public partial bool IsSelectedInUse { get; set; }

    /// <summary>
    /// The form shows in edit mode (an item selected) or add mode.
    /// </summary>
    public bool IsFormVisible => SelectedItem != null || IsAdding;
    public string FormTitle => IsAdding
        ? Properties.Resources.Title_NewCurrency
        : (SelectedItem?.Code ?? "");
    /// <summary>
    /// Only the code is required; name and symbol may stay empty.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(FCode);
    public bool CanDelete => SelectedItem != null && !IsSelectedInUse;

    public CurrenciesSettingsViewModel()
    {
        LoadData();
    }

    public void LoadData()
    {
        Items.Clear();
        foreach (var item in CurrencyRepository.LoadCurrencies())
            Items.Add(item);
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string FCode { get; set; } = "";

    [ObservableProperty]
    public partial string FName { get; set; } = "";

    [ObservableProperty]
    public partial string FSymbol { get; set; } = "";

    private void ClearFields()
    {
        FCode = ""; FName = ""; FSymbol = "";
    }

    [RelayCommand]
    private void StartAdding()
    {
        SelectedItem = null;
        IsAdding = true;
        ClearFields();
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
        // Repeats the CanExecute check in case the method runs without it.
        if (!CanSave) return;

        if (IsAdding)
        {
            // Code is trimmed and upper-cased, so " usd " is stored as "USD"; the symbol is kept
            // exactly as typed.
            var newId = CurrencyRepository.Insert(new DataCurrency
            {
                Code = FCode.Trim().ToUpperInvariant(),
                Name = FName.Trim(),
                Symbol = FSymbol
            });
            LoadData();
            // If no item matches, IsAdding is still true here, so the selection handler keeps the
            // fields.
            SelectedItem = Items.FirstOrDefault(x => x.Id == newId);
            IsAdding = false;
        }
        else if (SelectedItem is { } sel)
        {
            var id = sel.Id;
            // Edits go onto the selected object itself before it is sent to Update.
            sel.Code = FCode.Trim().ToUpperInvariant();
            sel.Name = FName.Trim();
            sel.Symbol = FSymbol;
            CurrencyRepository.Update(sel);
            LoadData();
            SelectedItem = Items.FirstOrDefault(x => x.Id == id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        if (SelectedItem is not { } sel || IsSelectedInUse) return;
        CurrencyRepository.Delete(sel.Id);
        // Clearing the selection first lets its change handler empty the form.
        SelectedItem = null;
        LoadData();
    }

    partial void OnSelectedItemChanged(DataCurrency? value)
    {
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
        // In-use status is looked up by code each time the selection changes.
        IsSelectedInUse = value != null && CurrencyRepository.IsInUse(value.Code);
        DeleteCommand.NotifyCanExecuteChanged();
        if (value == null)
        {
            // In add mode the typed values are kept; otherwise the form empties.
            if (!IsAdding) ClearFields();
            return;
        }
        // Picking an existing item always leaves add mode.
        IsAdding = false;
        FCode = value.Code;
        FName = value.Name;
        FSymbol = value.Symbol;
    }

    /// <summary>
    /// FormTitle and form visibility both depend on IsAdding.
    /// </summary>
    partial void OnIsAddingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
    }
}
