/*
 * Code-behind for the Transactions tab's list: a double click or Edit opens a row in
 * AddEditTransactionDialog, and the Delete button or key deletes the selected rows after a
 * confirmation. Deletion goes through TransactionsListViewModel.DeleteTransactions, whose result
 * decides whether a notice about skipped planned occurrences follows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Money_Calendar.ViewModels;
using Prop = Money_Calendar.Properties.Resources;

namespace Money_Calendar.Views;

public partial class TransactionsView : UserControl
{
    public TransactionsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A double click on the row's status button marks it, and does not open it too.
    /// </summary>
    private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the row, stopping at the row itself; elements that
        // are not Visual, such as text runs, have no visual parent, so their logical parent is
        // used.
        for (var d = e.OriginalSource as DependencyObject; d is not null && d != sender;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is Button) return;
        if (((FrameworkElement)sender).DataContext is TransactionRowViewModel row)
            OpenTransaction(row);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (RowsList.SelectedItem is TransactionRowViewModel row)
            OpenTransaction(row);
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();

    private void RowsList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
            DeleteSelected();
    }

    /// <summary>
    /// Only stored transactions open for editing; planned occurrences of recurring rules are not.
    /// </summary>
    private void OpenTransaction(TransactionRowViewModel row)
    {
        // Without a window whose DataContext is the MainViewModel there is no owner or main to
        // pass, so nothing opens.
        if (row.IsVirtual || Window.GetWindow(this) is not { DataContext: MainViewModel main } owner) return;
        // The Unix seconds are shown as local time, so the dialog gets the local calendar day.
        var date = DateTimeOffset.FromUnixTimeSeconds(row.Transaction.DateTimeUnix).LocalDateTime;
        AddEditTransactionDialog.Open(owner,
            new AddEditTransactionViewModel(date.Year, date.Month, date.Day, row.Transaction), main);
    }

    private void DeleteSelected()
    {
        var rows = RowsList.SelectedItems.Cast<TransactionRowViewModel>().ToList();
        // With nothing selected, no question is asked.
        if (rows.Count == 0 || DataContext is not TransactionsListViewModel vm) return;
        var owner = Window.GetWindow(this);
        // One row gets the singular question; three rows format the count 3 into the plural one.
        var question = rows.Count == 1
            ? Prop.Question_DeleteTransaction
            : string.Format(Prop.Question_DeleteTransactions, rows.Count);
        if (MessageBox.Show(owner, question, Prop.Title_DeleteTransactions,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // True means at least one selected row was a planned occurrence that stayed; the stored
        // ones are already deleted.
        if (vm.DeleteTransactions(rows))
            MessageBox.Show(owner, Prop.Text_DeleteSkippedRecurring, Prop.Title_DeleteTransactions,
                MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
