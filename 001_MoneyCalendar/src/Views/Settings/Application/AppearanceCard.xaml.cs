/*
 * Code-behind for the appearance settings card; it only loads its markup.
 */
using System.Windows.Controls;

namespace Money_Calendar.Views.Settings.Application;

public partial class AppearanceCard : UserControl
{
    public AppearanceCard()
    {
        InitializeComponent();
    }
}
