/*
 * UniformGrid that sets Columns from its own rendered width. It uses the wide count at or above
 * WideMinWidth, the medium count at or above MediumMinWidth, and the compact count below that.
 * Every resize and every change to the five count or threshold properties recomputes the value.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Money_Calendar.Components;

/// <summary>Uniform grid that chooses its column count from the actual container width.</summary>
public sealed class ResponsiveUniformGrid : UniformGrid
{
    public static readonly DependencyProperty CompactColumnsProperty =
        DependencyProperty.Register(nameof(CompactColumns), typeof(int), typeof(ResponsiveUniformGrid),
            new PropertyMetadata(1, OnLayoutPropertyChanged));

    public static readonly DependencyProperty MediumColumnsProperty =
        DependencyProperty.Register(nameof(MediumColumns), typeof(int), typeof(ResponsiveUniformGrid),
            new PropertyMetadata(2, OnLayoutPropertyChanged));

    public static readonly DependencyProperty WideColumnsProperty =
        DependencyProperty.Register(nameof(WideColumns), typeof(int), typeof(ResponsiveUniformGrid),
            new PropertyMetadata(4, OnLayoutPropertyChanged));

    public static readonly DependencyProperty MediumMinWidthProperty =
        DependencyProperty.Register(nameof(MediumMinWidth), typeof(double), typeof(ResponsiveUniformGrid),
            new PropertyMetadata(480d, OnLayoutPropertyChanged));

    public static readonly DependencyProperty WideMinWidthProperty =
        DependencyProperty.Register(nameof(WideMinWidth), typeof(double), typeof(ResponsiveUniformGrid),
            new PropertyMetadata(860d, OnLayoutPropertyChanged));

    public ResponsiveUniformGrid()
    {
        // The constructor does not compute Columns, so the UniformGrid default holds until the
        // first size or property change. Before layout, ActualWidth is zero, which selects the
        // compact count.
        SizeChanged += (_, _) => UpdateColumns();
    }

    public int CompactColumns
    {
        get => (int)GetValue(CompactColumnsProperty);
        set => SetValue(CompactColumnsProperty, value);
    }

    public int MediumColumns
    {
        get => (int)GetValue(MediumColumnsProperty);
        set => SetValue(MediumColumnsProperty, value);
    }

    public int WideColumns
    {
        get => (int)GetValue(WideColumnsProperty);
        set => SetValue(WideColumnsProperty, value);
    }

    public double MediumMinWidth
    {
        get => (double)GetValue(MediumMinWidthProperty);
        set => SetValue(MediumMinWidthProperty, value);
    }

    public double WideMinWidth
    {
        get => (double)GetValue(WideMinWidthProperty);
        set => SetValue(WideMinWidthProperty, value);
    }

    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((ResponsiveUniformGrid)d).UpdateColumns();

    /// <summary>
    /// Wide is checked first, so with the defaults a width of 860 gives 4 columns, 700 gives 2 and
    /// 300 gives 1. If MediumMinWidth is set above WideMinWidth, the medium count is never chosen.
    /// </summary>
    private void UpdateColumns() =>
        Columns = ActualWidth >= WideMinWidth ? WideColumns :
            ActualWidth >= MediumMinWidth ? MediumColumns : CompactColumns;
}
