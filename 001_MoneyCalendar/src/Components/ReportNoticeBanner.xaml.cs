/*
 * Notice banner that collapses itself unless IsOpen is set and tints its border, text and
 * background from one accent brush. Changes to IsOpen or AccentBrush, and the Loaded event, all
 * call the same update, which returns early before the control is initialized. Text has no change
 * callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Money_Calendar.Components;

/// <summary>
/// Inline report notice, shown while <see cref="IsOpen"/> is set.
/// </summary>
public partial class ReportNoticeBanner : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(ReportNoticeBanner));

    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(
            nameof(IsOpen),
            typeof(bool),
            typeof(ReportNoticeBanner),
            new PropertyMetadata(false, OnAppearanceChanged));

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(
            nameof(AccentBrush),
            typeof(Brush),
            typeof(ReportNoticeBanner),
            new PropertyMetadata(null, OnAppearanceChanged));

    public ReportNoticeBanner()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateAppearance();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public Brush? AccentBrush
    {
        get => (Brush?)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ReportNoticeBanner)d).UpdateAppearance();

    private void UpdateAppearance()
    {
        if (!IsInitialized)
        {
            return;
        }

        Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        // Without an explicit accent, the TextSecondaryBrush resource is used, and gray is used if
        // that resource is missing or is not a brush.
        Brush accent = AccentBrush
            ?? TryFindResource("TextSecondaryBrush") as Brush
            ?? Brushes.Gray;
        BannerBorder.BorderBrush = accent;
        MessageText.Foreground = accent;
        // A solid accent yields a background of the same color at alpha 30 of 255, about 12%
        // opacity. Other brush kinds give a transparent background.
        BannerBorder.Background = accent is SolidColorBrush solid
            ? new SolidColorBrush(Color.FromArgb(30, solid.Color.R, solid.Color.G, solid.Color.B))
            : Brushes.Transparent;
    }
}
