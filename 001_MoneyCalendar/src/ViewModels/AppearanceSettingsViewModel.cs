using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Data;
using Money_Calendar.Services;
using Prop = Money_Calendar.Properties.Resources;

namespace Money_Calendar.ViewModels;

/// <summary>
/// The appearance card: the chosen theme is stored in AppConfig.Theme and applied at once.
/// </summary>
public sealed partial class AppearanceSettingsViewModel : ObservableObject
{
    public IReadOnlyList<KeyValuePair<AppTheme, string>> Themes { get; } =
    [
        new(AppTheme.System, Prop.Option_System),
        new(AppTheme.Light, Prop.Button_Light),
        new(AppTheme.Dark, Prop.Button_Dark),
    ];

    [ObservableProperty] private AppTheme _selectedTheme = ThemeManager.StoredTheme;

    partial void OnSelectedThemeChanged(AppTheme value)
    {
        AppConfig.Shared.Theme = value.ToString();
        AppConfig.Shared.Save();
        ThemeManager.Apply(value);
    }
}
