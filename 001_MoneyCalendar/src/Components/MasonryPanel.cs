/*
 * Lays children out in columns of equal width, dropping each child into the currently shortest
 * column so that heights stagger. Measure and arrange both derive a column count and width from
 * the given width, then call Place. Place records each child's column and top offset in two shared
 * arrays, and ArrangeOverride reads them back. Changing Columns, MinColumnWidth or Spacing
 * triggers a new measure pass.
 */
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Components;

/// <summary>
/// Masonry layout: a fixed number of columns, each child placed in the column
/// with the lowest height. Unlike a grid, component heights do not align.
/// </summary>
public sealed class MasonryPanel : Panel {
  public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
    nameof(Columns), typeof(int), typeof(MasonryPanel),
    new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure));

  public static readonly DependencyProperty MinColumnWidthProperty = DependencyProperty.Register(
    nameof(MinColumnWidth), typeof(double), typeof(MasonryPanel),
    new FrameworkPropertyMetadata(320d, FrameworkPropertyMetadataOptions.AffectsMeasure));

  public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
    nameof(Spacing), typeof(double), typeof(MasonryPanel),
    new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

  public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }

  /// <summary>Minimum column width; fewer columns are used when the available width is too small.</summary>
  public double MinColumnWidth { get => (double)GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }

  public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

  /// <summary>
  /// Indexed by child position: _column[i] and _top[i] hold child i's column and top offset. Place
  /// writes them, and they are reallocated only when the child count changes.
  /// </summary>
  int[] _column = System.Array.Empty<int>();
  double[] _top = System.Array.Empty<double>();

  protected override Size MeasureOverride(Size availableSize) {
    var columns = ColumnCountFor(availableSize.Width);
    var columnWidth = ColumnWidthFor(availableSize.Width, columns);

    foreach (UIElement child in InternalChildren)
      child.Measure(new Size(columnWidth, double.PositiveInfinity));

    // Unknown width (scrollviewer) -> columns measured at desired width; recompute.
    if (double.IsInfinity(columnWidth)) {
      columnWidth = 0;
      foreach (UIElement child in InternalChildren)
        columnWidth = Math.Max(columnWidth, child.DesiredSize.Width);
      foreach (UIElement child in InternalChildren)
        child.Measure(new Size(columnWidth, double.PositiveInfinity));
    }

    var panelHeight = Place(columns, columnWidth);
    // The reported width counts only the gaps between columns: 3 columns of 100 with Spacing 16
    // give 332.
    return new Size(columns * columnWidth + Spacing * (columns - 1), panelHeight);
  }

  protected override Size ArrangeOverride(Size finalSize) {
    var columns = ColumnCountFor(finalSize.Width);
    var columnWidth = ColumnWidthFor(finalSize.Width, columns);
    // Place runs again because finalSize can differ from the measure size. Heights still come from
    // the DesiredSize of the last measure pass.
    Place(columns, columnWidth);

    for (var i = 0; i < InternalChildren.Count; i++) {
      var child = InternalChildren[i];
      // For example, column 2 with width 100 and Spacing 16 starts at x 232. Each child keeps its
      // desired height instead of being stretched.
      child.Arrange(new Rect(_column[i] * (columnWidth + Spacing), _top[i], columnWidth, child.DesiredSize.Height));
    }
    return finalSize;
  }

  /// <summary>Assigns every child to a column (insertion order, shortest column wins); returns the total panel height.</summary>
  double Place(int columns, double columnWidth) {
    var count = InternalChildren.Count;
    if (_column.Length != count) {
      _column = new int[count];
      _top = new double[count];
    }

    var heights = new double[columns];
    // Starting every column at -Spacing gives the first child in each column a top of exactly 0.
    System.Array.Fill(heights, -Spacing);
    for (var i = 0; i < count; i++) {
      var shortest = 0;
      for (var c = 1; c < columns; c++) {
        // Strict less-than sends ties to the lowest column index, so equal columns fill from left
        // to right.
        if (heights[c] < heights[shortest])
          shortest = c;
      }
      _column[i] = shortest;
      _top[i] = heights[shortest] + Spacing;
      // Trace with Spacing 16: the first child, 50 high, goes to column 0 at top 0, and that
      // column reaches 50. The next child to land there gets top 66.
      heights[shortest] = _top[i] + InternalChildren[i].DesiredSize.Height;
    }

    // Starting at 0 means unused columns, still at -Spacing, do not go negative; with no children
    // the height is 0.
    var total = 0d;
    foreach (var h in heights)
      total = Math.Max(total, h);
    return total;
  }

  int ColumnCountFor(double availableWidth) {
    var max = Math.Max(1, Columns);
    if (double.IsInfinity(availableWidth) || double.IsNaN(availableWidth))
      return max;
    var pitch = MinColumnWidth + Spacing;
    // A non-positive pitch would make the division below meaningless, so the full configured count
    // is used instead.
    if (pitch <= 0)
      return max;
    // Adding Spacing allows for n columns needing only n-1 gaps. Width 700, MinColumnWidth 320 and
    // Spacing 16 give floor(716 / 336) = 2.
    return Math.Clamp((int)Math.Floor((availableWidth + Spacing) / pitch), 1, max);
  }

  double ColumnWidthFor(double availableWidth, int columns) {
    if (double.IsInfinity(availableWidth) || double.IsNaN(availableWidth))
      return double.PositiveInfinity;
    // Width 700 with 2 columns and Spacing 16 gives (700 - 16) / 2 = 342 per column; it is floored
    // at 0.
    return Math.Max(0, (availableWidth - Spacing * (columns - 1)) / columns);
  }
}
