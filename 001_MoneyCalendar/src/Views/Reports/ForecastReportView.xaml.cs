/*
 * Switches the forecast layout's gutters with width and opens a transaction for editing when an
 * event entry is double-clicked. After a save, the reports view model's Main is told that
 * transactions changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Money_Calendar.Models;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views.Reports;

public partial class ForecastReportView : UserControl
{
    public ForecastReportView()
    {
        InitializeComponent();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The 12-unit gutter shows from 820 wide, and at 819 it collapses to zero. The tables'
        // gutter appears only from 980.
        MainGrid.ColumnDefinitions[1].Width = e.NewSize.Width >= 820
            ? new GridLength(12)
            : new GridLength(0);
        TablesGrid.ColumnDefinitions[1].Width = e.NewSize.Width >= 980
            ? new GridLength(12)
            : new GridLength(0);
    }

    private void OnEventDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (EventsList.SelectedItem is not ForecastEventEntry entry)
        {
            return;
        }

        var transaction = entry.Transaction;
        // Entries without a transaction, or with a virtual one, do not open the dialog.
        if (transaction is null || transaction.IsVirtual)
        {
            return;
        }

        OpenTransaction(entry.Transaction);
    }

    private void OpenTransaction(DataTransaction transaction)
    {
        // Unix seconds are converted to local time, so the dialog starts on the local calendar
        // day.
        var date = DateTimeOffset.FromUnixTimeSeconds(transaction.DateTimeUnix).LocalDateTime;
        var viewModel = new AddEditTransactionViewModel(date.Year, date.Month, date.Day, transaction);
        // DataContext is checked when the save happens, and nothing is notified if it is not a
        // ReportsViewModel.
        viewModel.Saved += () => (DataContext as ReportsViewModel)?.Main.NotifyTransactionsChanged();

        var dialog = new AddEditTransactionDialog(viewModel)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }
}
