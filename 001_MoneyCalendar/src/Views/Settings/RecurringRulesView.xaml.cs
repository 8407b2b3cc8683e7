/*
 * Opens the upgrade window, owned by this view's host window, each time the recurring rules view
 * model requests it.
 */
using Money_Calendar.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Views.Settings;

public partial class RecurringRulesView : UserControl
{
    public RecurringRulesView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is RecurringRulesViewModel vm)
                vm.RequestShowUpgrade += () =>
                    ProWindow.ShowFor(Window.GetWindow(this));
        };
    }
}
