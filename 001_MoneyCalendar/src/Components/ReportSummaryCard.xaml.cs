/*
 * Stat card that colors its amount, border and background from an accent brush. It takes
 * AccentBrush when set and otherwise infers income, expense or neutral from the amount text.
 * Changes to Amount, Caption or AccentBrush, and the Loaded event, rerun the update, which returns
 * early before initialization. Title has no callback because it does not affect appearance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Money_Calendar.Components;

/// <summary>Compact stat card with an optional accent amount.</summary>
public partial class ReportSummaryCard : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ReportSummaryCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty AmountProperty =
        DependencyProperty.Register(nameof(Amount), typeof(string), typeof(ReportSummaryCard),
            new PropertyMetadata(string.Empty, OnAppearancePropertyChanged));

    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(ReportSummaryCard),
            new PropertyMetadata(string.Empty, OnAppearancePropertyChanged));

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(ReportSummaryCard),
            new PropertyMetadata(null, OnAppearancePropertyChanged));

    public ReportSummaryCard()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateAppearance();
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Amount { get => (string)GetValue(AmountProperty); set => SetValue(AmountProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public Brush? AccentBrush { get => (Brush?)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }

    private static void OnAppearancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((ReportSummaryCard)d).UpdateAppearance();

    private void UpdateAppearance()
    {
        if (!IsInitialized)
        {
            return;
        }

        CaptionTextBlock.Visibility = string.IsNullOrWhiteSpace(Caption)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // An explicit accent always takes precedence over the automatic one.
        Brush accent = AccentBrush ?? ResolveAutomaticAccent();
        AmountTextBlock.Foreground = accent;
        CardBorder.BorderBrush = accent;
        CardBorder.Background = CreateSoftBrush(accent);
    }

    /// <summary>
    /// Inspects only the formatted amount string, not a number. Blank text or a lone "-" is
    /// neutral, and any ASCII or Unicode minus, or text wrapped in parentheses, is an expense. Text
    /// containing a nonzero digit is income, so "(120)" is an expense, "1 250" is income and "0,00"
    /// is neutral.
    /// </summary>
    private Brush ResolveAutomaticAccent()
    {
        string amount = Amount?.Trim() ?? string.Empty;
        if (amount.Length == 0 || amount == "-")
        {
            return FindBrush("TextSecondaryBrush", Brushes.Gray);
        }

        if (amount.Contains('-') || amount.Contains('−') ||
            (amount.StartsWith('(') && amount.EndsWith(')')))
        {
            return FindBrush("ExpenseBrush", Brushes.IndianRed);
        }

        // Only a digit from 1 to 9 marks the amount as income, so all-zero amounts stay neutral.
        if (amount.Any(char.IsDigit) && amount.Any(c => c is >= '1' and <= '9'))
        {
            return FindBrush("IncomeBrush", Brushes.SeaGreen);
        }

        return FindBrush("TextSecondaryBrush", Brushes.Gray);
    }

    /// <summary>
    /// The key is resolved through the element tree and application resources, and the fallback is
    /// used when it is missing or is not a Brush.
    /// </summary>
    private Brush FindBrush(string resourceKey, Brush fallback) =>
        TryFindResource(resourceKey) as Brush ?? fallback;

    private static Brush CreateSoftBrush(Brush accent)
    {
        if (accent is not SolidColorBrush solid)
        {
            return Brushes.Transparent;
        }

        Color c = solid.Color;
        // Alpha 34 of 255 gives about 13% opacity. Freezing makes the brush immutable, so WPF does
        // not track changes to it.
        var brush = new SolidColorBrush(Color.FromArgb(34, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }
}
