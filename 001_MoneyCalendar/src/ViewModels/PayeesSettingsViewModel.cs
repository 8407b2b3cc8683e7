/*
 * Backs a payee settings screen with a list loaded from PayeeRepository and a one-field form that
 * either adds a new payee or renames the selected one. Selecting an item ends add mode and copies
 * its name into FName, and StartAdding clears the selection. Save and Delete write through the
 * repository, reload the whole list and re-select by Id. The partial change handlers raise
 * notifications for the computed properties, which have no backing fields of their own.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Money_Calendar.Properties;
namespace Money_Calendar.ViewModels
{
    public partial class PayeesSettingsViewModel : ObservableObject
    {
        public ObservableCollection<DataPayee> Items { get; } =
            new ObservableCollection<DataPayee>();

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private string fName = "";

        [ObservableProperty]
        private DataPayee? selectedItem;

        [ObservableProperty]
        private bool isAdding;

        /// <summary>
        /// Computed properties like this one refresh only through the OnSelectedItemChanged and
        /// OnIsAddingChanged handlers below.
        /// </summary>
        public bool IsFormVisible => SelectedItem != null || IsAdding;

        public string FormTitle => IsAdding
            ? Resources.Title_NewPayee
            : SelectedItem?.Name ?? "";

        public bool CanSave => !string.IsNullOrWhiteSpace(FName);
        public bool CanDelete => SelectedItem != null;

        public PayeesSettingsViewModel()
        {
            LoadData();
        }

        public void LoadData()
        {
            Items.Clear();

            foreach (var p in PayeeRepository.LoadPayees())
                Items.Add(p);
        }

        [RelayCommand]
        private void StartAdding()
        {
            SelectedItem = null;
            IsAdding = true;
            FName = "";
        }

        [RelayCommand]
        private void CancelEdit()
        {
            SelectedItem = null;
            IsAdding = false;
            FName = "";
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private void Save()
        {
            if (!CanSave) return;

            if (IsAdding)
            {
                long newId = PayeeRepository.Insert(new DataPayee
                {
                    Name = FName.Trim()
                });

                LoadData();
                // Re-selects by Id rather than by reference, because LoadData rebuilt Items. A
                // non-null match runs OnSelectedItemChanged, which also ends add mode and loads
                // the name. If nothing matches, the next line still ends add mode.
                SelectedItem = Items.FirstOrDefault(x => x.Id == newId);
                IsAdding = false;
                return;
            }

            if (SelectedItem != null)
            {
                long id = SelectedItem.Id;

                SelectedItem.Name = FName.Trim();
                PayeeRepository.Update(SelectedItem);

                LoadData();
                SelectedItem = Items.FirstOrDefault(x => x.Id == id);
            }
        }

        [RelayCommand(CanExecute = nameof(CanDelete))]
        private void Delete()
        {
            if (SelectedItem == null) return;

            PayeeRepository.Delete(SelectedItem.Id);
            // Clearing the selection first also empties FName, since add mode is off here.
            SelectedItem = null;
            LoadData();
        }

        partial void OnSelectedItemChanged(DataPayee? value)
        {
            OnPropertyChanged(nameof(IsFormVisible));
            OnPropertyChanged(nameof(FormTitle));
            DeleteCommand.NotifyCanExecuteChanged();

            if (value == null)
            {
                // While adding, a cleared selection must not wipe the name being typed.
                if (!IsAdding) FName = "";
                return;
            }

            IsAdding = false;
            FName = value.Name;
        }

        partial void OnIsAddingChanged(bool value)
        {
            OnPropertyChanged(nameof(IsFormVisible));
            OnPropertyChanged(nameof(FormTitle));
        }
    }
}
