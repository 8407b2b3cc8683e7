using System.Windows;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views;

public partial class AddEditTransactionDialog : Window
{
    /// <summary>
    /// Loads the view model's lists and, in edit mode, the transaction; the dialog closes when the
    /// view model asks, after a save or on cancel.
    /// </summary>
    public AddEditTransactionDialog(AddEditTransactionViewModel vm)
    {
        InitializeComponent();
        vm.LoadData();
        DataContext = vm;
        vm.CloseRequested += Close;
    }

    /// <summary>
    /// Shows the dialog; a save refreshes everything that shows transactions.
    /// </summary>
    public static void Open(Window? owner, AddEditTransactionViewModel vm, MainViewModel main)
    {
        vm.Saved += main.NotifyTransactionsChanged;
        new AddEditTransactionDialog(vm) { Owner = owner }.ShowDialog();
    }
}
