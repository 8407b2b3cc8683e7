// Stand-in for OxyPlot.Wpf's PlotView, which the package registry does not serve. It has only what
// the program uses: a Model property, and the view side of the model, so the model's
// InvalidatePlot redraws it. The model is drawn by OxyPlot.SkiaSharp into an image of the
// control's size, and the hovered point's tracker text shows as a tool tip.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;

namespace OxyPlot.Wpf;

public class PlotView : Border, IPlotView
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView),
        new PropertyMetadata(null, (d, e) => ((PlotView)d).OnModelChanged((PlotModel?)e.OldValue)));

    private readonly Image _image = new() { Stretch = System.Windows.Media.Stretch.None };
    private readonly ToolTip _tracker = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };

    public PlotView()
    {
        Child = _image;
        ToolTip = _tracker;
        _tracker.PlacementTarget = this;
        ToolTipService.SetIsEnabled(this, false);
        SizeChanged += (_, _) => Render();
        // A model draws through one view at a time, so only a view on screen holds it.
        Loaded += (_, _) => Attach(Model);
        Unloaded += (_, _) => Detach(Model);
        MouseMove += (_, e) => ShowTracker(e.GetPosition(this));
        MouseLeave += (_, _) => _tracker.IsOpen = false;
    }

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    private void OnModelChanged(PlotModel? old)
    {
        Detach(old);
        if (IsLoaded) Attach(Model);
        Render();
    }

    private void Attach(PlotModel? model) => ((IPlotModel?)model)?.AttachPlotView(this);

    private void Detach(PlotModel? model)
    {
        if (model?.PlotView == this) ((IPlotModel)model).AttachPlotView(null);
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

    PlotModel IPlotView.ActualModel => Model!;
    Model IView.ActualModel => Model!;
    IController IView.ActualController => null!;
    OxyRect IView.ClientArea => new(0, 0, ActualWidth, ActualHeight);

    /// <summary>
    /// The model may be changed off the UI thread; it is drawn again on it.
    /// </summary>
    void IPlotView.InvalidatePlot(bool updateData) => Dispatcher.InvokeAsync(Render);

    void IPlotView.HideTracker() => _tracker.IsOpen = false;
    void IPlotView.ShowTracker(TrackerHitResult trackerHitResult) { }
    void IPlotView.SetClipboardText(string text) { }
    void IView.SetCursorType(CursorType cursorType) { }
    void IView.HideZoomRectangle() { }
    void IView.ShowZoomRectangle(OxyRect rectangle) { }
}
