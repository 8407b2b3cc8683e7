/*
 * Lets the user choose an OFX file through a filtered open dialog and passes its path to the
 * import view model.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Views.Settings;

public partial class ImportOfxView : UserControl
{
    public ImportOfxView()
    {
        InitializeComponent();
    }

    private void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.ImportOfxViewModel vm)
            return;

        OpenFileDialog dlg = new() { Filter = Properties.Resources.Filter_Ofx };
        // If the user cancels the dialog, the view model is not called.
        if (dlg.ShowDialog() == true)
            vm.LoadFile(dlg.FileName);
    }
}
