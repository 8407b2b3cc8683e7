/*
 * Code-behind only loads the XAML for the income-by-category report.
 */
using System.Windows.Controls;

namespace Money_Calendar.Views.Reports;

public partial class IncomeByCategoryReportView : UserControl
{
    public IncomeByCategoryReportView()
    {
        InitializeComponent();
    }
}
