using System.Windows.Controls;

namespace Money_Calendar.Views.Reports;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the reports come from the ReportsViewModel it is given.
    /// </summary>
    public ReportsView()
    {
        InitializeComponent();
    }
}
