/*
 * Asks the user to confirm a data reset and runs the bound view model's reset command only on an
 * explicit Yes.
 */
using System.Windows;
using System.Windows.Controls;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views.Settings.Application;

public partial class ResetDataCard : UserControl
{
    public ResetDataCard()
    {
        InitializeComponent();
    }

    private void ResetData_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ResetDataSettingsViewModel vm)
            return;

        string message = Properties.Resources.Question_ResetData;
        string caption = Properties.Resources.Label_ResetData;
        // GetWindow returns null when the card is not hosted in a window, and the message box is
        // then shown without an owner.
        Window owner = Window.GetWindow(this);

        // No is the default button, so pressing Enter does not reset anything.
        var result = owner is null
            ? MessageBox.Show(
                message,
                caption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)
            : MessageBox.Show(
                owner,
                message,
                caption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

        if (result == MessageBoxResult.Yes)
            vm.ResetDataCommand.Execute(null);
    }
}
