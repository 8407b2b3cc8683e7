/*
 * Changes the chart and list grids' column counts as the view is resized.
 */
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Views.Reports;

public partial class OverviewReportView : UserControl
{
    public OverviewReportView()
    {
        InitializeComponent();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ChartsGrid.Columns = e.NewSize.Width >= 860 ? 2 : 1;
        // At 900 wide, charts and lists both get 2 columns; at 600, each gets 1.
        ListsGrid.Columns = e.NewSize.Width >= 1080 ? 3 : e.NewSize.Width >= 680 ? 2 : 1;
    }
}
