/*
 * Runs the export view model's command on click. When the view model raises ExportReady with a
 * file name and text, the view asks where to save and writes the text to that file.
 */
using Money_Calendar.ViewModels;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Views.Settings;

public partial class ExportView : UserControl
{
    public ExportView()
    {
        InitializeComponent();
        // The handler is attached on each DataContext change, and only when the new context is an
        // ExportViewModel.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is ExportViewModel viewModel)
                viewModel.ExportReady += (fileName, content) =>
                {
                    SaveFileDialog dialog = new()
                    {
                        FileName = fileName
                    };
                    // If the user cancels the dialog, the content is dropped and nothing is
                    // written.
                    if (dialog.ShowDialog() == true)
                        File.WriteAllText(dialog.FileName, content);
                };
        };
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExportViewModel vm)
            vm.ExportCommand.Execute(null);
    }
}
