// Stand-in for FluentIcons.Wpf's FluentIcon, which the package registry does not serve. It shows
// the FluentIcons.Common.Icon values the program produces as symbol characters in the control's
// foreground; other values show nothing.
using System.Windows;
using System.Windows.Controls;
using FluentIcons.Common;

namespace FluentIcons.Wpf;

public class FluentIcon : TextBlock
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(Icon), typeof(FluentIcon),
        new PropertyMetadata(default(Icon), (d, e) => ((FluentIcon)d).Text = Glyph((Icon)e.NewValue)));

    public FluentIcon()
    {
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol");
        TextAlignment = TextAlignment.Center;
    }

    public Icon Icon
    {
        get => (Icon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private static string Glyph(Icon icon) => icon switch
    {
        Icon.Checkmark => "\u2713",
        Icon.Clock => "\u25F7",
        Icon.ErrorCircle => "\u2297",
        Icon.Warning => "\u26A0",
        Icon.ArrowUp => "\u2191",
        Icon.ArrowDown => "\u2193",
        Icon.ArrowBidirectionalUpDown => "\u2195",
        Icon.ArrowCircleDown => "\u2B07",
        _ => "",
    };
}
