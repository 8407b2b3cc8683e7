/*
 * Headered content control that adds two content slots, header actions and a footer, beside the
 * inherited header and content. It holds no logic, so the placement of these slots comes from its
 * style or template.
 */
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Components;

/// <summary>
/// Standardizovaná karta/sekce reportu: titulek, akce v hlavičce, obsah a patička.
/// </summary>
public sealed class ReportSectionCard : HeaderedContentControl
{
    public static readonly DependencyProperty HeaderActionsProperty =
        DependencyProperty.Register(nameof(HeaderActions), typeof(object), typeof(ReportSectionCard));

    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(nameof(Footer), typeof(object), typeof(ReportSectionCard));

    public object? HeaderActions
    {
        get => GetValue(HeaderActionsProperty);
        set => SetValue(HeaderActionsProperty, value);
    }

    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }
}
