/*
 * Report header whose metadata line shows only the non-blank period, context and currency values,
 * with a separator between adjacent shown parts. Each text-property change and the Loaded event
 * rerun one visibility update. That update returns early until the control is initialized, so
 * changes arriving before then do not touch named parts.
 */
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Components;

/// <summary>
/// Header fiší reportu: titulek, subtitle metadat (období, kontext, měna), akční tlačítka.
/// Subtitle se skládá z neprázdných složek oddělených „•".
/// </summary>
public partial class ReportHeader : UserControl
{
    public static readonly DependencyProperty TitleProperty = RegisterText("Title");
    public static readonly DependencyProperty PeriodProperty = RegisterText("Period");
    public static readonly DependencyProperty ContextProperty = RegisterText("Context");
    public static readonly DependencyProperty CurrencyProperty = RegisterText("Currency");
    /// <summary>
    /// Free content for the action area, with no change callback because it does not affect the
    /// metadata line.
    /// </summary>
    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(ReportHeader));

    public ReportHeader()
    {
        InitializeComponent();
        // Reruns the update once loaded, which applies values set while earlier callbacks returned
        // early.
        Loaded += (_, _) => UpdateMetadata();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Period
    {
        get => (string)GetValue(PeriodProperty);
        set => SetValue(PeriodProperty, value);
    }

    public string Context
    {
        get => (string)GetValue(ContextProperty);
        set => SetValue(ContextProperty, value);
    }

    public string Currency
    {
        get => (string)GetValue(CurrencyProperty);
        set => SetValue(CurrencyProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    /// <summary>
    /// All four text properties share this registration, with an empty-string default and the same
    /// change callback.
    /// </summary>
    private static DependencyProperty RegisterText(string name) =>
        DependencyProperty.Register(
            name,
            typeof(string),
            typeof(ReportHeader),
            new PropertyMetadata(string.Empty, OnTextChanged));

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ReportHeader)d).UpdateMetadata();

    private void UpdateMetadata()
    {
        // Property changes that arrive before initialization finishes are ignored here and picked
        // up by the Loaded handler.
        if (!IsInitialized)
        {
            return;
        }

        bool hasPeriod = !string.IsNullOrWhiteSpace(Period);
        bool hasContext = !string.IsNullOrWhiteSpace(Context);
        bool hasCurrency = !string.IsNullOrWhiteSpace(Currency);

        MetadataPanel.Visibility = hasPeriod || hasContext || hasCurrency
            ? Visibility.Visible
            : Visibility.Collapsed;
        PeriodText.Visibility = hasPeriod ? Visibility.Visible : Visibility.Collapsed;
        // The context separator needs a period before it, and the currency separator needs either
        // earlier part. With only context and currency, the line reads "Context • Currency" with
        // no leading separator.
        ContextSeparator.Visibility = hasPeriod && hasContext ? Visibility.Visible : Visibility.Collapsed;
        ContextText.Visibility = hasContext ? Visibility.Visible : Visibility.Collapsed;
        CurrencySeparator.Visibility = hasCurrency && (hasPeriod || hasContext)
            ? Visibility.Visible
            : Visibility.Collapsed;
        CurrencyText.Visibility = hasCurrency ? Visibility.Visible : Visibility.Collapsed;
    }
}
