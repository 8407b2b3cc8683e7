/*
 * Lets the user choose a colour string, either from palette buttons in a popup or by typing into a
 * text box, and exposes a read-only brush that previews it. Every change to SelectedColorHex, and
 * the Loaded event, runs UpdateSwatch. UpdateSwatch rebuilds the brush and keeps the text box in
 * step. Typed input is committed only if it parses; otherwise the field falls back to the current
 * value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Money_Calendar.Views.Controls;

public partial class ColorPickerControl : UserControl
{
    /// <summary>
    /// Binds two-way by default, so a plain binding writes picked colours back to its source. The
    /// empty default renders as a transparent swatch.
    /// </summary>
    public static readonly DependencyProperty SelectedColorHexProperty = DependencyProperty.Register(
        nameof(SelectedColorHex),
        typeof(string),
        typeof(ColorPickerControl),
        new FrameworkPropertyMetadata(
            string.Empty,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnSelectedColorHexChanged));

    /// <summary>
    /// Only this control can set the brush, through the private key.
    /// </summary>
    private static readonly DependencyPropertyKey SwatchBrushPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(SwatchBrush),
        typeof(Brush),
        typeof(ColorPickerControl),
        new PropertyMetadata(Brushes.Transparent));

    public static readonly DependencyProperty SwatchBrushProperty = SwatchBrushPropertyKey.DependencyProperty;

    public string SelectedColorHex
    {
        get => (string)GetValue(SelectedColorHexProperty);
        set => SetValue(SelectedColorHexProperty, value);
    }

    public Brush SwatchBrush => (Brush)GetValue(SwatchBrushProperty);

    public ColorPickerControl()
    {
        InitializeComponent();
        // Refreshes once loaded so the swatch and text box show the initial value even if no
        // change callback has fired.
        Loaded += (_, _) => UpdateSwatch();
    }

    private static void OnSelectedColorHexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ColorPickerControl)d).UpdateSwatch();
    }

    private void UpdateSwatch()
    {
        SetValue(SwatchBrushPropertyKey, TryParseColor(SelectedColorHex, out var brush) ? brush : Brushes.Transparent);
        // Assigns only when the text differs.
        if (HexTextBox is not null && HexTextBox.Text != SelectedColorHex)
        {
            HexTextBox.Text = SelectedColorHex;
        }
    }

    private static bool TryParseColor(string hex, out Brush brush)
    {
        brush = Brushes.Transparent;
        // Null, empty or whitespace input fails without calling the converter, leaving the brush
        // transparent.
        if (string.IsNullOrWhiteSpace(hex)) return false;

        try
        {
            // "#FF0000" yields a red brush, while "#GG0000" throws FormatException and returns
            // false.
            brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private void PaletteButton_Click(object sender, RoutedEventArgs e)
    {
        // Palette buttons carry their colour string in Tag, and clicks on buttons without one are
        // ignored.
        if (sender is Button { Tag: string hex })
        {
            SelectedColorHex = hex;
            ColorPopup.IsOpen = false;
        }
    }

    private void HexTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter commits and closes the popup.
        if (e.Key != Key.Enter) return;
        ApplyHexInput();
        ColorPopup.IsOpen = false;
    }

    private void HexTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyHexInput();
    }

    private void ApplyHexInput()
    {
        // The trimmed text is both validated and stored, so " #FF0000 " is saved as "#FF0000".
        var text = HexTextBox.Text.Trim();
        if (TryParseColor(text, out _))
        {
            SelectedColorHex = text;
        }
        else
        {
            // Revert the field to the last known-good value.
            UpdateSwatch();
        }
    }
}
