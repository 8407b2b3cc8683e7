/*
 * Code-behind for the accounts settings view; it only loads its markup.
 */
using System.Windows.Controls;

namespace Money_Calendar.Views.Settings;

public partial class AccountsSettingsView : UserControl
{
    public AccountsSettingsView()
    {
        InitializeComponent();
    }
}
