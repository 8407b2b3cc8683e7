/*
 * Code-behind for the accounts report control, which only loads its XAML content.
 */
using System.Windows.Controls;
using Money_Calendar.Models;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views.Reports;

public partial class AccountsReportView : UserControl
{
    public AccountsReportView()
    {
        InitializeComponent();
    }
}
