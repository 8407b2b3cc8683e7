using FluentIcons.Common;

using System.Windows.Media;

namespace Money_Calendar.ViewModels;

/// <summary>One alert of the forecast report.</summary>
/// <param name="Title">The localized alert text.</param>
/// <param name="DetailText">The formatted date and amount, or the currencies it concerns.</param>
/// <param name="Icon">The alert icon.</param>
/// <param name="IconBrush">The alert brush.</param>
public sealed record ForecastAlertEntry(
    string Title,
    string DetailText,
    Icon Icon,
    Brush IconBrush);
