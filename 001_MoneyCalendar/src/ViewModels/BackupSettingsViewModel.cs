/*
 * Binds the backup settings screen to BackupService. Seed copies the run-on-launch flag, the keep
 * count and the list of backups into observable state, and the change handlers write edits back
 * only when Pro access is present and seeding is not under way. License changes re-raise IsPro,
 * requery both commands and reload. A restore runs BackupService, then the main view model, then
 * the file list, and only then reports success.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Properties;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

public sealed partial class BackupSettingsViewModel : SettingsSectionViewModel
{
    private readonly MainViewModel _main;

    [ObservableProperty]
    private bool runOnLaunch;

    [ObservableProperty]
    private int keepCount;

    public ObservableCollection<BackupFile> Files { get; } = new();

    public BackupSettingsViewModel(MainViewModel main)
    {
        _main = main;
        // Every license change re-reads IsPro, refreshes both commands and reloads the settings.
        LicenseStateService.Shared.LicenseStateChanged += OnLicenseStateChanged;
        // Clear and each Add raise CollectionChanged, so HasNoFiles is re-read after every step of
        // ReloadFiles.
        Files.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoFiles));
        Reload();
    }

    private void OnLicenseStateChanged()
    {
        OnPropertyChanged(nameof(IsPro));
        BackupNowCommand.NotifyCanExecuteChanged();
        RestoreCommand.NotifyCanExecuteChanged();
        Reload();
    }

    /// <summary>Automatic backup and restore are Pro features.</summary>
    public bool IsPro => FeatureAccessService.Shared.CanUse(ProFeature.Backup);

    public bool HasNoFiles => Files.Count == 0;
    public string FolderPath => BackupService.BackupFolderPath;

    /// <summary>Raised after a successful restore, so the app state can be refreshed.</summary>
    public event Action? Restored;

    [ObservableProperty]
    private string restoreStatus = "";

    protected override void Seed()
    {
        RunOnLaunch = BackupService.IsEnabled;
        KeepCount = BackupService.KeepCount;
        ReloadFiles();
    }

    private void ReloadFiles()
    {
        Files.Clear();
        foreach (var backup in BackupService.AvailableBackups())
        {
            Files.Add(backup);
        }
    }

    partial void OnRunOnLaunchChanged(bool value)
    {
        // A non-Pro toggle changes only this property; nothing is saved.
        if (IsSeeding || !IsPro) return;
        BackupService.IsEnabled = value;
    }

    partial void OnKeepCountChanged(int value)
    {
        // Zero or negative counts are ignored, so entering 0 shows 0 here while the stored keep
        // count stays as it was.
        if (IsSeeding || !IsPro || value <= 0) return;
        BackupService.KeepCount = value;
    }

    [RelayCommand]
    private void BackupNow()
    {
        // Manual backup always writes a copy, even when the automatic one is off.
        if (!IsPro) return;
        BackupService.BackupNow();
        // The list is re-read so the new backup appears.
        ReloadFiles();
    }

    [RelayCommand]
    private void Restore(BackupFile? backup)
    {
        if (backup is null || !IsPro) return;
        try
        {
            BackupService.Restore(backup);
            // If BackupService.Restore throws, the main reload, the list refresh and the Restored
            // event are all skipped, and the catch block sets the status instead.
            _main.ReloadAfterRestore();
            ReloadFiles();
            RestoreStatus = string.Format(Resources.Text_RestoredFrom, backup.FormattedDate);
            Restored?.Invoke();
        }
        catch (Exception ex)
        {
            // The exception message is appended directly to the localized failure prefix.
            RestoreStatus = Resources.Error_RestoreFailed + ex.Message;
        }
    }
}
