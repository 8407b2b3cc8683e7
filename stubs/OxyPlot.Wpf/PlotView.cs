// Stand-in for OxyPlot.Wpf's PlotView, which the package registry does not serve. It has only what
// the program's views use: a Model property. The model is drawn by OxyPlot.SkiaSharp into an image
// of the control's size, and the hovered point's tracker text shows as a tool tip.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;

namespace OxyPlot.Wpf;

public class PlotView : Border
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView),
        new PropertyMetadata(null, (d, _) => ((PlotView)d).Render()));

    private readonly Image _image = new() { Stretch = System.Windows.Media.Stretch.None };
    private readonly ToolTip _tracker = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };

    public PlotView()
    {
        Child = _image;
        ToolTip = _tracker;
        ToolTipService.SetIsEnabled(this, false);
        SizeChanged += (_, _) => Render();
        MouseMove += (_, e) => ShowTracker(e.GetPosition(this));
        MouseLeave += (_, _) => _tracker.IsOpen = false;
    }

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    private void Render()
    {
        if (Model is null || ActualWidth < 1 || ActualHeight < 1)
        {
            _image.Source = null;
            return;
        }
        using var stream = new MemoryStream();
        new PngExporter { Width = (int)ActualWidth, Height = (int)ActualHeight }.Export(Model, stream);
        stream.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        _image.Source = bitmap;
    }

    /// <summary>
    /// The nearest point of the series under the mouse, within 20 pixels, as the model's series
    /// describe it.
    /// </summary>
    private void ShowTracker(Point position)
    {
        var point = new ScreenPoint(position.X, position.Y);
        var hit = Model?.Series.Where(s => s.IsVisible).Reverse()
            .Select(s => s.GetNearestPoint(point, false))
            .FirstOrDefault(h => h is not null && h.Position.DistanceTo(point) < 20);
        _tracker.IsOpen = hit is not null;
        if (hit is null) return;
        _tracker.Content = hit.Text;
        _tracker.HorizontalOffset = position.X + 12;
        _tracker.VerticalOffset = position.Y + 12;
    }
}
