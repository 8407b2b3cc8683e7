/*
 * Code-behind only loads the XAML for the monthly flow report.
 */
using System.Windows.Controls;

namespace Money_Calendar.Views.Reports;

public partial class MonthlyFlowReportView : UserControl
{
    public MonthlyFlowReportView()
    {
        InitializeComponent();
    }
}
