using System.Globalization;
using System.Windows;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views;

public partial class DayDetailWindow : Window
{
    private readonly MainViewModel _main;
    private readonly CalendarDayCellViewModel _cell;

    /// <summary>
    /// Shows the calendar's own cell of the day, whose transactions the calendar reloads after
    /// every save.
    /// </summary>
    public DayDetailWindow(MainViewModel main, int day)
    {
        InitializeComponent();
        _main = main;
        _cell = main.CalendarViewModel.Days.First(c => c.IsVisible && c.Day == day);
        DataContext = _cell;
        DateText.Text = CalendarHelper.DateAt(_cell.Year, _cell.Month, _cell.Day).ToString("D", CultureInfo.CurrentCulture);
    }

    private void Add_Click(object sender, RoutedEventArgs e) =>
        AddEditTransactionDialog.Open(this, new AddEditTransactionViewModel(_cell.Year, _cell.Month, _cell.Day), _main);

    /// <summary>
    /// Planned occurrences of recurring rules are not stored transactions, so only stored ones
    /// open for editing.
    /// </summary>
    private void Row_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is TransactionRowViewModel { IsVirtual: false } row)
            AddEditTransactionDialog.Open(this,
                new AddEditTransactionViewModel(_cell.Year, _cell.Month, _cell.Day, row.Transaction), _main);
    }
}
