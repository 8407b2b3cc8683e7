/*
 * Backs a category settings screen. It loads every category from CategoryRepository into a cached
 * list and flattens it into Items: roots are ordered by type then name, and each root is followed
 * by its children. One edit form serves either a new category or the selected one. Selecting a row
 * copies its values into the F-prefixed form fields, and the property-changed hooks keep the
 * parent choices and the duplicate-name check in step with those fields. Save and Delete write
 * through the repository, reload everything, restore the selection and tell the main view model
 * that transaction data changed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Properties;

namespace Money_Calendar.ViewModels;

public partial class CategoriesSettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ObservableCollection<CategoryListRow> Items { get; } = new();
    /// <summary>
    /// Cache of every category from the last LoadData. The list, the parent choices and the
    /// duplicate check all read it, so it must be reloaded after any repository write.
    /// </summary>
    private List<DataCategory> _all = new();
    public List<CategoryPickerItem> ParentOptions { get; private set; } = new();

    [ObservableProperty] private CategoryListRow? selectedItem;
    [ObservableProperty] private bool isAdding;
    [ObservableProperty] private bool isSelectedInUse;

    // --- Form fields -----------------------------------------------------
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string fName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParentOptions))]
    private TransactionType fType;

    [ObservableProperty] private long fParentId;
    [ObservableProperty] private string fIcon = "tag";
    [ObservableProperty] private string fColor = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(HasNameError))]
    private string nameError = "";

    public bool IsFormVisible => SelectedItem != null || IsAdding;
    public string FormTitle => IsAdding ? Resources.Title_NewCategory : SelectedItem?.Category.Name ?? "";
    public bool HasNameError => !string.IsNullOrEmpty(NameError);
    public bool CanSave => !string.IsNullOrWhiteSpace(FName) && !HasNameError;
    public bool CanDelete => SelectedItem != null && !IsSelectedInUse;

    public CategoriesSettingsViewModel(MainViewModel main)
    {
        _main = main;
        LoadData();
    }

    public void LoadData()
    {
        _all = CategoryRepository.LoadCategories();
        Items.Clear();

        // Only two levels are shown. A category is listed only when its ParentId is 0 or names a
        // root, and each child sits directly under its root, sorted by name.
        var roots = _all.Where(c => c.ParentId == 0)
                       .OrderBy(c => c.Type).ThenBy(c => c.Name);
        foreach (var root in roots)
        {
            Items.Add(new CategoryListRow(root, root.Name, false));
            foreach (var child in _all.Where(c => c.ParentId == root.Id).OrderBy(c => c.Name))
                Items.Add(new CategoryListRow(child, child.Name, true));
        }

        // Both helpers read _all, so they must run after it is replaced.
        RebuildParentOptions();
        ValidateName();
    }

    // --- טיפול בשדות --------------------------------------------------------
    private void RebuildParentOptions()
    {
        // Only roots of the form's type can be parents, so nesting never goes deeper than two
        // levels; id 0 ("-") means no parent. The edited category is never its own parent, and
        // one that has children can only stay a root.
        var editedId = IsAdding ? 0 : SelectedItem?.Category.Id ?? 0;
        bool editedHasChildren = editedId != 0 && _all.Any(c => c.ParentId == editedId);
        var roots = _all.Where(c => c.ParentId == 0 && c.Type == (int)FType && c.Id != editedId && !editedHasChildren);
        ParentOptions = new List<CategoryPickerItem> { new(0, "-") }
                      .Concat(roots.Select(r => new CategoryPickerItem(r.Id, r.Name)))
                      .ToList();
        OnPropertyChanged(nameof(ParentOptions));
    }

    /// <summary>
    /// Builds the path used for duplicate checks. For example, parent 5 named "Food" and name "
    /// Lunch " give "Food/Lunch". A parent id missing from _all yields the trimmed name alone.
    /// </summary>
    private string BuildFullName(long parentId, string name)
    {
        var full = name.Trim();
        if (parentId == 0) return full;
        var parent = _all.FirstOrDefault(c => c.Id == parentId);
        return parent != null ? $"{parent.Name}/{full}" : full;
    }



    private void ValidateName()
    {
        // בודק ייחודיות של name+type+parent_id
        var currentId = IsAdding ? null : SelectedItem?.Category.Id;
        // When adding, currentId is null, so no existing category is excluded. Paths are compared
        // case-insensitively among categories of the same type, so "food/lunch" clashes with an
        // existing "Food/Lunch" of that type. A blank name is never reported here and is blocked
        // by CanSave instead.
        var candidate = BuildFullName(FParentId, FName);
        var dup = !string.IsNullOrWhiteSpace(FName) &&
                  _all.Any(c => c.Id != currentId
                             && c.Type == (int)FType
                             && string.Equals(BuildFullName(c.ParentId, c.Name), candidate,
                                              StringComparison.OrdinalIgnoreCase));
        NameError = dup ? Resources.Text_CategoryNameExists : "";
    }

    private void ClearFields()
    {
        FName = "";
        // Setting FType fires OnFTypeChanged, which rebuilds the parent choices and resets
        // FParentId.
        FType = TransactionType.Expense;
        FParentId = 0;
        FIcon = "tag";
        FColor = "";
    }

    private static readonly string[] SeedColors =
        ["#C00000","#FF0000","#F79646","#FFC000","#92D050","#00B050",
         "#9BBB59","#76923C","#00B0F0","#0070C0","#1F497D","#4F81BD",
         "#31859B","#4BACC6","#7030A0","#8064A2","#C0504D","#953734"];

    // --- Commands ------------------------------------------------------------

    [RelayCommand]
    private void StartAdding()
    {
        // The selection is cleared before IsAdding is set. ClearFields then runs explicitly,
        // because the selection hook skips it when add mode is already on.
        SelectedItem = null;
        IsAdding = true;
        ClearFields();
        // New categories start with a random color from SeedColors, while editing keeps the stored
        // color.
        FColor = SeedColors[Random.Shared.Next(SeedColors.Length)];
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
        // Guards direct calls that bypass the command's CanExecute.
        if (!CanSave) return;

        if (IsAdding)
        {
            var newCat = new DataCategory
            {
                ParentId = FParentId, Name = FName.Trim(),
                Type = (int)FType, Icon = FIcon, Color = FColor
            };
            long newId = CategoryRepository.Insert(newCat);
            // While IsAdding is still true, this reload can flag the new name as a duplicate of
            // itself. Selecting the new row below leaves add mode and reruns ValidateName with its
            // id, which clears that error.
            LoadData();
            IsAdding = false;
            SelectedItem = Items.FirstOrDefault(r => r.Category.Id == newId);
        }
        else if (SelectedItem is { } row)
        {
            var c = row.Category;
            bool typeChanged = c.Type != (int)FType;
            c.Name     = FName.Trim();
            c.Type     = (int)FType;
            c.ParentId = FParentId;
            c.Icon     = FIcon;
            c.Color    = FColor;
            CategoryRepository.Update(c);
            // Only a root's children follow its type change, via UpdateChildrenType. A child's
            // parent choices are already limited to roots of its own type.
            if (typeChanged && c.ParentId == 0)
                CategoryRepository.UpdateChildrenType(c.Id, c.Type);
            LoadData();
            // LoadData rebuilt Items with new row objects, so the selection is found again by id.
            SelectedItem = Items.FirstOrDefault(r => r.Category.Id == c.Id);
        }
        _main.NotifyTransactionsChanged();
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        // Categories the repository reports as in use cannot be deleted.
        if (SelectedItem == null || IsSelectedInUse) return;
        CategoryRepository.Delete(SelectedItem.Category.Id);
        // Clearing the selection runs the hook, which empties the form because IsAdding is false
        // whenever a row is selected.
        SelectedItem = null;
        LoadData();
        _main.NotifyTransactionsChanged();
    }

    // --- hooks על שינוי בחירה -------------------------------------------------
    partial void OnSelectedItemChanged(CategoryListRow? value)
    {
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
        // CanDelete is a plain property, so DeleteCommand is told by hand to re-query it once
        // IsSelectedInUse has been looked up for the new selection.
        IsSelectedInUse = value != null && CategoryRepository.IsInUse(value.Category.Id);
        DeleteCommand.NotifyCanExecuteChanged();
        // The parent options leave out the selected category, so they follow the selection.
        RebuildParentOptions();

        if (value == null)
        {
            // While adding, the form holds the new category's values, so they are kept.
            if (!IsAdding) ClearFields();
            return;
        }
        IsAdding = false;
        var c = value.Category;
        FName     = c.Name;
        // FType must be set before FParentId, because its change hook resets FParentId to 0.
        FType     = (TransactionType)c.Type;
        FParentId = c.ParentId;
        FIcon     = c.Icon;
        FColor    = c.Color;
        // The field hooks above validated half-copied values, so this check runs again on the
        // complete row.
        ValidateName();
    }

    partial void OnIsAddingChanged(bool value)
    {
        // IsFormVisible and FormTitle are computed properties, so their changes are raised here
        // and in the selection hook.
        OnPropertyChanged(nameof(IsFormVisible));
        OnPropertyChanged(nameof(FormTitle));
    }

    partial void OnFNameChanged(string value) => ValidateName();
    /// <summary>
    /// The old parent belongs to the other type. The parent is therefore reset after the choices
    /// are rebuilt, and the name is then checked again under the new type.
    /// </summary>
    partial void OnFTypeChanged(TransactionType value) { RebuildParentOptions(); FParentId = 0; ValidateName(); }
    partial void OnFParentIdChanged(long value) => ValidateName();
}

/// <summary>טיפוס עזר מינימלי לקומבו-בוקס</summary>
public sealed record CategoryPickerItem(long Id, string Label);
