using System.Windows;
using System.Windows.Media;

namespace Money_Calendar.ViewModels;

/// <summary>Represents an editable expense category row in the settings list.</summary>
/// <param name="CategoryId">The persisted category identifier, or zero for an unsaved row.</param>
/// <param name="ParentCategoryId">The persisted parent category identifier, or zero when this row belongs to another unsaved root.</param>
/// <param name="IsSubcategory">Whether the row is displayed as a child of an expansible category.</param>
/// <param name="IsNoSubcategory">Whether the row represents the synthetic no-subcategory total.</param>
/// <param name="Name">The display and editable category name.</param>
/// <param name="AmountText">The row expense amount text.</param>
/// <param name="ShareText">The row share text.</param>
/// <param name="ChangeText">The row change text.</param>
/// <param name="BarWidth">The normalized bar width.</param>
/// <param name="Color">The chart color brush.</param>
/// <param name="CanExpand">Whether the row can display subcategory children.</param>
/// <param name="IsExpanded">Whether the row is expanded.</param>
/// <param name="Indent">The row indentation.</param>
/// <param name="Amount">The raw visible amount for legend ordering.</param>
public sealed record ExpenseCategoryRow(
    long CategoryId,
    long ParentCategoryId,
    bool IsSubcategory,
    bool IsNoSubcategory,
    string Name,
    string AmountText,
    string ShareText,
    string ChangeText,
    double BarWidth,
    Brush Color,
    bool CanExpand,
    bool IsExpanded,
    Thickness Indent,
    double Amount)
{
    /// <summary>Gets the expansion toggle text.</summary>
    public string ExpandText => IsExpanded ? "⌄" : "›";
}
