using System.Windows;
using Prop = Money_Calendar.Properties.Resources;
using Money_Calendar.Data;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;
using Money_Calendar.Views;

namespace Money_Calendar;

public partial class MainWindow : Window
{
    private readonly MainViewModel _main;

    public MainWindow(MainViewModel main)
    {
        InitializeComponent();
        _main = main;
        DataContext = main;
        // The calendar asks for a new transaction on a day, or for the day's details.
        main.CalendarViewModel.RequestAddTransaction += day =>
            AddEditTransactionDialog.Open(this, new AddEditTransactionViewModel(main.Year, main.Month, day), main);
        main.CalendarViewModel.RequestShowDetail += day =>
            new DayDetailWindow(main, day) { Owner = this }.ShowDialog();
    }

    private void ImportCsv_Click(object sender, RoutedEventArgs e) =>
        new CsvImportWindow(_main) { Owner = this }.ShowDialog();

    /// <summary>
    /// Adds the sample accounts, rules and transactions, then reloads everything as after a restore.
    /// </summary>
    private void SampleData_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, Prop.Question_SampleData, Prop.AppName,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SampleDataSeeder.Generate();
        _main.ReloadAfterRestore();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) =>
        new SettingsWindow(_main) { Owner = this }.ShowDialog();

    private void Feedback_Click(object sender, RoutedEventArgs e) =>
        new FeedbackWindow { Owner = this }.ShowDialog();

    private void License_Click(object sender, RoutedEventArgs e) => ProWindow.ShowFor(this);

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Downloads the package with progress, checks it, and starts its installer; the program
    /// then closes so the installer can replace it.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Without a known update the button does nothing.
        if (_main.AvailableUpdate is not { } update) return;
        // Disabled for the whole download so a second click cannot start another; only the failure
        // path turns it back on.
        UpdateButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateText.Text = Prop.Text_DownloadingUpdate;
        try
        {
            // Progress<T> created on the UI thread posts each report back to it, so the bar can be
            // set directly.
            var installer = await AppUpdateService.DownloadAndExtractInstallerAsync(
                update, new Progress<double>(value => UpdateProgress.Value = value));
            UpdateText.Text = Prop.Text_StartingInstaller;
            // Shutdown follows at once so the installer can replace the running program's files.
            AppUpdateService.StartInstaller(installer);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // After a failure the controls go back to offering the same version, so the update can
            // be tried again.
            MessageBox.Show(this, $"{Prop.Text_UpdateInstallFailed}\n\n{ex.Message}", Prop.Title_MoneyCalendarUpdate,
                MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateText.Text = string.Format(Prop.Text_UpdateVersion, update.Version);
            UpdateButton.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
    }
}
