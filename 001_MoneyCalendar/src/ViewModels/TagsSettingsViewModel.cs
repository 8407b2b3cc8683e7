/*
 * Drives a tag settings screen. Items mirrors TagRepository.LoadTags(), and one form bound to
 * FName and FColor either edits the selected tag or creates a new one while IsAdding is set.
 * Selecting a tag fills the form and ends adding. Save and Delete write through TagRepository and
 * then reload the whole list, so the selection is found again by Id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.Properties;

namespace Money_Calendar.ViewModels;

public partial class TagsSettingsViewModel : ObservableObject
{
    public bool IsFormVisible => SelectedItem != null || IsAdding;
    public string FormTitle => IsAdding ? Resources.Title_NewTag : (SelectedItem?.Name ?? "");

    public ObservableCollection<DataTag> Items { get; } = [];

    [ObservableProperty] private DataTag? selectedItem;
    [ObservableProperty] private bool isAdding;
    /// <summary>
    /// Typing a name re-evaluates SaveCommand, so Save is enabled only once the name has non-blank
    /// text.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string fName = "";
    [ObservableProperty] private string fColor = "";
    public bool CanSave => !string.IsNullOrWhiteSpace(FName);
    public bool CanDelete => SelectedItem != null;

    public TagsSettingsViewModel()
    {
      LoadData();
    }

    public void LoadData()
    {
      Items.Clear();
      foreach (var item in TagRepository.LoadTags())
        Items.Add(item);
    }

    private void ClearFields()
    {
      FName = "";
      FColor = "";
    }

    [RelayCommand]
    private void StartAdding()
    {
      SelectedItem = null;
      IsAdding = true;
      ClearFields();
    }

    [RelayCommand]
    private void CancelEdit()
    {
      SelectedItem = null;
      IsAdding = false;
      ClearFields();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
      // Repeats the CanSave check for calls that bypass the command's CanExecute.
      if (!CanSave) return;

      if (IsAdding)
      {
        long newId = TagRepository.Insert(new DataTag { Name = FName.Trim(), Color = FColor });
        LoadData();
        // Selecting the reloaded copy runs OnSelectedItemChanged, which refills the form from the
        // stored tag.
        SelectedItem = Items.FirstOrDefault(x => x.Id == newId);
        IsAdding = false;
      }
      else if (SelectedItem is { } tag)
      {
        // The Id is kept so that the lookup after the reload matches by Id, not by object
        // reference.
        long tagId = tag.Id;
        tag.Name = FName.Trim();
        tag.Color = FColor;
        TagRepository.Update(tag);
        LoadData();
        SelectedItem = Items.FirstOrDefault(x => x.Id == tagId);
      }
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
      if (SelectedItem is not { } tag) return;

      TagRepository.Delete(tag.Id);
      SelectedItem = null;
      LoadData();
    }

    partial void OnSelectedItemChanged(DataTag? value)
    {
      OnPropertyChanged(nameof(IsFormVisible));
      OnPropertyChanged(nameof(FormTitle));
      DeleteCommand.NotifyCanExecuteChanged();
      if (value == null)
      {
        // While adding, clearing the selection must not wipe what has been typed into the form.
        if (!IsAdding) ClearFields();
        return;
      }
      IsAdding = false;
      FName = value.Name;
      FColor = value.Color;
    }

    partial void OnIsAddingChanged(bool value)
    {
      OnPropertyChanged(nameof(IsFormVisible));
      OnPropertyChanged(nameof(FormTitle));
    }
}
