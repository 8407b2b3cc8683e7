using System.Windows;
using Microsoft.Win32;
using Money_Calendar.ViewModels;
using Prop = Money_Calendar.Properties.Resources;

namespace Money_Calendar.Views;

public partial class CsvImportWindow : Window
{
    private readonly CsvImportViewModel _vm;

    public CsvImportWindow(MainViewModel main)
    {
        // Set before the markup binds the gate to it.
        Main = main;
        InitializeComponent();
        _vm = new CsvImportViewModel(main);
        _vm.CloseRequested += Close;
        DataContext = _vm;
    }

    /// <summary>
    /// The import view model refuses Import while free but says nothing of it; the window shows the
    /// gate from the licence state the main view model tells.
    /// </summary>
    public MainViewModel Main { get; }

    private void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Filter = Prop.Filter_Csv };
        if (dialog.ShowDialog(this) == true)
            _vm.LoadFile(dialog.FileName);
    }
}
