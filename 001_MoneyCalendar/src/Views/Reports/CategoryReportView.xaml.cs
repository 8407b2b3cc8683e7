/*
 * Handles layout and editing for the category report: a width handler shows or hides a spacer
 * column, and double-clicking a transaction opens the edit dialog modally, then refreshes
 * transactions through the main view model once it saves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Money_Calendar.Models;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views.Reports;

public partial class CategoryReportView : UserControl
{
    public CategoryReportView()
    {
        InitializeComponent();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At 820 wide or more the second column becomes a 12-unit gap; at 700 it collapses to
        // zero.
        DetailsGrid.ColumnDefinitions[1].Width =
            e.NewSize.Width >= 820 ? new GridLength(12) : new GridLength(0);
    }

    private void OnTransactionDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Empty selections, non-entry items and virtual transactions are ignored.
        if (TransactionsList.SelectedItem is ExpenseTransactionEntry entry
            && entry.Transaction is { IsVirtual: false } transaction)
        {
            OpenTransaction(transaction);
        }
    }

    private void OpenTransaction(DataTransaction transaction)
    {
        // Unix seconds become local time, so the dialog opens on the local calendar day.
        var date = DateTimeOffset.FromUnixTimeSeconds(transaction.DateTimeUnix).LocalDateTime;
        var vm = new AddEditTransactionViewModel(date.Year, date.Month, date.Day, transaction);
        // The refresh runs only when DataContext is a ReportsViewModel.
        vm.Saved += () => (DataContext as ReportsViewModel)?.Main.NotifyTransactionsChanged();
        var dlg = new AddEditTransactionDialog(vm)
        {
            Owner = Window.GetWindow(this),
        };
        dlg.ShowDialog();
    }
}
