/*
 * Settings window: the section list picks a section, and SettingsPages supplies the page that the
 * host shows.
 */
using System.Windows;
using System.Windows.Controls;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsPages _pages;

    public SettingsWindow(MainViewModel main)
    {
        InitializeComponent();
        _pages = new SettingsPages(main);
        // Closing on a section leaves it like choosing another one does.
        Closed += (_, _) => _pages.Leave();
        // Setting the selection raises SelectionChanged, which shows the first page, so _pages
        // must already exist here.
        SectionList.SelectedValue = SettingsSection.Accounts;
    }

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SectionList.SelectedValue is SettingsSection section)
            PageHost.Content = _pages.Show(section);
    }
}
