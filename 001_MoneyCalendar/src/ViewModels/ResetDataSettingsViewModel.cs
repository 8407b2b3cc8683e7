/*
 * Backs up the data, resets and reseeds the database, reloads the main view model, then reports
 * the outcome through a bindable status text and raises an event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Money_Calendar.Data.SqliteDb;
using Money_Calendar.Services;
using System;

namespace Money_Calendar.ViewModels;

public sealed partial class ResetDataSettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public event Action? Reset;

    [ObservableProperty] private string status = "";

    public string FolderPath => BackupService.BackupFolderPath;

    public ResetDataSettingsViewModel(MainViewModel main)
    {
        _main = main;
    }

    [RelayCommand]
    private void ResetData()
    {
        try
        {
            // Runs before the reset; a null result selects the no-backup message below.
            var backup = BackupService.BackupBeforeReset();
            Shared.ResetAndSeedDatabase();
            _main.ReloadAfterRestore();
            Status = backup is null
                ? Properties.Resources.Text_DataResetNoBackup
                : string.Format(Properties.Resources.Text_DataResetWithBackup, backup);
            // Raised only when every step above succeeds; any exception skips it and shows the
            // error message instead.
            Reset?.Invoke();
        }
        catch (Exception ex)
        {
            Status = Properties.Resources.Error_ResetFailed + ex.Message;
        }
    }
}
