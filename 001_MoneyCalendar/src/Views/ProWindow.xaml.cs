/*
 * Licence window: its view model holds the licence state and does activation and deactivation. The
 * handlers here add a confirmation before deactivating, a warning when deactivation fails, and
 * open the order and recovery pages in the browser. ShowFor opens it modally, over an owner or
 * centred on the screen.
 */
using System.Diagnostics;
using System.Windows;
using Prop = Money_Calendar.Properties.Resources;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views;

public partial class ProWindow : Window
{
    private readonly ProViewModel _vm = new();

    public ProWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // With no licence the caret starts in the e-mail box, ready for activation.
        if (_vm.IsNotLicensed) EmailText.Focus();
    }

    /// <summary>
    /// Opens the licence window as a dialog over owner, or in the middle of the screen without one.
    /// </summary>
    public static void ShowFor(Window? owner)
    {
        var window = new ProWindow();
        if (owner != null)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e) => await _vm.ActivateAsync();

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // Deactivation goes ahead only on Yes; No or closing the box leaves the licence as it is.
        if (MessageBox.Show(this, Prop.Question_DeactivateLicense, Prop.Title_License,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // A false result from the view model is the only failure shown; the window stays open
        // either way.
        if (!await _vm.DeactivateAsync())
            MessageBox.Show(this, Prop.Error_ApiError, Prop.Title_License, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => OpenUrl(Prop.UrlOrder);

    private void Renew_Click(object sender, RoutedEventArgs e) => OpenUrl(Prop.UrlOrder);

    private void Recover_Click(object sender, RoutedEventArgs e) => OpenUrl(Prop.UrlRecoveryKey);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// UseShellExecute hands the URL to the shell so the default browser opens it; without it
    /// Process.Start would try to run the URL as a program.
    /// </summary>
    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
