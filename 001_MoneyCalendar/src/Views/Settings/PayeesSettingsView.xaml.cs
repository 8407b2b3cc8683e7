/*
 * Code-behind for the payees settings view; it only loads its markup.
 */
using System.Windows.Controls;

namespace Money_Calendar.Views.Settings;

public partial class PayeesSettingsView : UserControl
{
    public PayeesSettingsView()
    {
        InitializeComponent();
    }
}
