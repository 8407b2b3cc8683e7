using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Money_Calendar.Views.Controls;

/// <summary>
/// A selection strip built on <see cref="ListBox"/>. Ctrl+click and Ctrl+Space are swallowed so that they
/// cannot toggle the current selection.
/// </summary>
public class SegmentedControl : ListBox
{
    static SegmentedControl()
    {
        // The control looks up a default style keyed to SegmentedControl, not ListBox's.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SegmentedControl), new FrameworkPropertyMetadata(typeof(SegmentedControl)));
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Ctrl+click would deselect the clicked item and leave nothing selected. It is handled in
        // preview so the item never receives it.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Ctrl+Space would likewise toggle the focused item off, so it is swallowed before the
        // base handling.
        if (e.Key == Key.Space && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }
}
