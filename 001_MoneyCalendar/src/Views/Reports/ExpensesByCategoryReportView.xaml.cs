/*
 * Code-behind for the expenses-by-category report, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Money_Calendar.Views.Reports;

public partial class ExpensesByCategoryReportView : UserControl
{
    public ExpensesByCategoryReportView()
    {
        InitializeComponent();
    }
}
