/*
 * Lets the user pick a folder with a system dialog and passes the chosen path to the bound view
 * model's change-folder command.
 */
using Money_Calendar.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Views.Settings.Application;

public partial class DatabaseLocationCard : UserControl
{
    public DatabaseLocationCard()
    {
        InitializeComponent();
    }

    private void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        // Without the expected view model there is nothing to update, so no dialog is opened.
        if (DataContext is not DatabaseLocationSettingsViewModel vm)
            return;

        OpenFolderDialog dlg = new() { Title = Properties.Resources.Text_ChooseDatabaseFolder };
        if (dlg.ShowDialog() == true)
            vm.ChangeFolderCommand.Execute(dlg.FolderName);
    }
}
