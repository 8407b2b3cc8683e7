using System.Windows;
using Money_Calendar.Data;
using Money_Calendar.Licensing;
using Prop = Money_Calendar.Properties.Resources;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;

namespace Money_Calendar;

public partial class App : Application
{
    /// <summary>
    /// The order is forced: licensing is read by the backup in LoadData, and LoadData needs the
    /// WPF application for the reports; the window gets its DataContext once the child view
    /// models exist.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashReportService.Register(this);
        LicenseManager.LicenseFilePath = AppDataPaths.LicenseFile;
        LicenseManager.ApiBaseUrl = AppConfig.Shared.LicenseApiBaseUrl;
        ThemeManager.Apply(ThemeManager.StoredTheme);
        TitleBarTheme.Register();

        var main = new MainViewModel();
        try
        {
            main.LoadData();
        }
        catch (Exception ex)
        {
            CrashReportService.Report(ex, "startup");
            MessageBox.Show($"{Prop.Error_OpenDatabase}\n\n{ex.Message}", Prop.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        ThemeManager.ThemeChanged += main.RefreshTheme;

        MainWindow = new MainWindow(main);
        MainWindow.Show();
        CheckForUpdate(main);
    }

    /// <summary>
    /// Without an answer from the update server there is simply no update notice.
    /// </summary>
    private static async void CheckForUpdate(MainViewModel main)
    {
        try
        {
            main.AvailableUpdate = await AppUpdateService.CheckAsync();
        }
        catch (Exception)
        {
        }
    }
}
