using Money_Calendar.Models;

namespace Money_Calendar.ViewModels;

/// <summary>
/// Builds the flat two-level category picker list (roots first, then their children
/// with a "Root › Child" label) shared by the add/edit pane and the CSV mapping rules.
/// </summary>
public static class CategoryPickerBuilder
{
    public static List<CategoryPickerItem> Build(IEnumerable<DataCategory> categories)
    {
        // The input is materialized once because it is scanned again for every root.
        var list = categories.ToList();
        // Only categories with ParentId 0 become roots, and each root lists only its direct
        // children. Grandchildren, and children whose parent is not in the list, never appear.
        var roots = list.Where(c => c.ParentId == 0).OrderBy(c => c.Name).ToList();

        var items = new List<CategoryPickerItem>();
        foreach (var root in roots)
        {
            items.Add(new CategoryPickerItem(root.Id, root.Name));
            var children = list.Where(c => c.ParentId == root.Id).OrderBy(c => c.Name);
            items.AddRange(children.Select(child => new CategoryPickerItem(child.Id, $"{root.Name} › {child.Name}")));
        }
        return items;
    }
}
