/*
 * Wraps a category for list display and turns its Color text into a WPF brush, falling back to
 * black when the text is not in #RRGGBB form.
 */
using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

/// <summary>One row in the category list: whether it is a child and its display name.</summary>
public sealed record CategoryListRow(DataCategory Category, string DisplayName, bool IsChild)
{
    public Brush ColorBrush => TryParseHexColor(Category.Color, out var c)
        ? new SolidColorBrush(c)
        : Brushes.Black;

    /// <summary>
    /// Accepts only seven characters starting with '#', reading each pair as a hex byte. "#FF8000"
    /// gives (255, 128, 0), while short or alpha forms are rejected.
    /// </summary>
    private static bool TryParseHexColor(string hex, out Color color)
    {
        color = default;
        if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#') return false;
        if (!byte.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)) return false;
        if (!byte.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)) return false;
        if (!byte.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return false;
        color = Color.FromRgb(r, g, b);
        return true;
    }
}
