using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Money_Calendar.ViewModels;

/// <summary>
/// שורת סינון — checkbox אמיתי על גבי ה-TreeView.
/// null = ביניים (ילדים חלקיים) | true = מסומן | false = לא מסומן.
/// </summary>
public partial class CategoryFilterOptionViewModel : ObservableObject
{
    public string Label { get; }
    public bool IsChild { get; }

    private readonly Action _onToggle;

    [ObservableProperty] private bool? isChecked;

    public CategoryFilterOptionViewModel(string label, bool isChild, Action onToggle)
    {
        Label   = label;
        IsChild = isChild;
        _onToggle = onToggle;
    }

    [RelayCommand]
    private void Toggle() => _onToggle();
}
