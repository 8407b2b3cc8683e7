/*
 * Lets the user drag transaction rows of the calendar onto day cells. A press records the start
 * point, and a move past the system drag distance packs the row's transaction into a payload and
 * runs the drag. Day cells accept only that payload format and are highlighted while targeted. A
 * drop hands the payload to the cell's view model, with Ctrl choosing copy over move.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Money_Calendar.Models;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Views;

public partial class CalendarView : UserControl
{
    /// <summary>
    /// Set on each press, in this control's coordinates; Row_MouseMove measures the offset from it.
    /// </summary>
    private Point _dragStart;
    // The running drag's own mouse moves reach Row_MouseMove too; they must not start another.
    private bool _dragging;

    public CalendarView()
    {
        InitializeComponent();
    }

    private void Row_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _dragStart = e.GetPosition(this);

    /// <summary>
    /// A drag starts once the pressed mouse has moved past the system drag distance.
    /// </summary>
    private void Row_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragging || e.LeftButton != MouseButtonState.Pressed
            || sender is not FrameworkElement { DataContext: TransactionRowViewModel row } element)
            return;
        var offset = e.GetPosition(this) - _dragStart;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var t = row.Transaction;
        // Both the ids and the source transaction go along, so a drop can tell a stored
        // transaction from a planned occurrence of a rule.
        var payload = new TransactionDragPayload
        {
            IsVirtual = t.IsVirtual,
            TransactionId = t.Id,
            RuleId = t.RecurringRuleId,
            OccurrenceDate = t.OccurrenceDate,
            Source = t,
        };
        // DoDragDrop returns only when the drag ends; finally clears the flag even if a drop
        // handler throws.
        _dragging = true;
        try
        {
            DragDrop.DoDragDrop(element, new DataObject(TransactionDragPayload.DataFormat, payload),
                DragDropEffects.Move | DragDropEffects.Copy);
        }
        finally { _dragging = false; }
    }

    private static bool IsCopy(DragEventArgs e) => (e.KeyStates & DragDropKeyStates.ControlKey) != 0;

    private void Cell_DragOver(object sender, DragEventArgs e)
    {
        var cell = (CalendarDayCellViewModel)((FrameworkElement)sender).DataContext;
        var accepted = e.Data.GetDataPresent(TransactionDragPayload.DataFormat);
        // Without the payload format no effect is offered.
        e.Effects = !accepted ? DragDropEffects.None : IsCopy(e) ? DragDropEffects.Copy : DragDropEffects.Move;
        cell.IsDragTargeted = accepted;
        e.Handled = true;
    }

    private void Cell_DragLeave(object sender, DragEventArgs e) =>
        ((CalendarDayCellViewModel)((FrameworkElement)sender).DataContext).IsDragTargeted = false;

    private void Cell_Drop(object sender, DragEventArgs e)
    {
        var cell = (CalendarDayCellViewModel)((FrameworkElement)sender).DataContext;
        // Cleared here, because the highlight set in DragOver must also end with the drop.
        cell.IsDragTargeted = false;
        if (e.Data.GetData(TransactionDragPayload.DataFormat) is TransactionDragPayload payload)
            cell.HandleDrop(payload, IsCopy(e));
        e.Handled = true;
    }
}
