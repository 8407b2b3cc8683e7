/*
 * Shows the database folder and lets the user change it. A new path is stored as the override in
 * AppConfig.Shared and saved, then DatabaseFolder is read back for display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Data;

namespace Money_Calendar.ViewModels;

public sealed partial class DatabaseLocationSettingsViewModel : SettingsSectionViewModel
{
    [ObservableProperty]
    public partial string Folder { get; set; } = "";

    public DatabaseLocationSettingsViewModel()
    {
        Reload();
    }

    protected override void Seed()
    {
        Folder = AppConfig.Shared.DatabaseFolder;
    }

    [RelayCommand]
    private void ChangeFolder(string? newFolder)
    {
        // A null or blank path leaves the current override and config untouched.
        if (string.IsNullOrWhiteSpace(newFolder)) return;
        AppConfig.Shared.DatabaseFolderOverride = newFolder;
        AppConfig.Shared.Save();
        Folder = AppConfig.Shared.DatabaseFolder;
    }
}
