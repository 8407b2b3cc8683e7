using System.Windows;
using System.Windows.Media;

namespace Money_Calendar.Converters;

public static class AppColors {

  // Defaults match the light-theme palette; Sync repaints these holders from
  // the active theme so binding-driven colors (amounts, indicators) follow
  // dark / custom schemes instead of staying frozen at light-mode values.
  internal static void Sync(ResourceDictionary palette) {
    Income.Color = ColorFrom(palette, "IncomeColor", Income.Color);
    Expense.Color = ColorFrom(palette, "ExpenseColor", Expense.Color);
    Secondary.Color = ColorFrom(palette, "NeutralColor", Secondary.Color);
    Transfer.Color = ColorFrom(palette, "TransferColor", Transfer.Color);
  }

  static Color ColorFrom(ResourceDictionary palette, string key, Color fallback)
    => palette[key] is Color c ? c : fallback;

  public static SolidColorBrush Income { get; } = new(Color.FromRgb(34, 155, 66));
  public static SolidColorBrush Expense { get; } = new(Color.FromRgb(204, 50, 46));
  public static SolidColorBrush Secondary { get; } = new(Color.FromRgb(142, 142, 147));
  public static SolidColorBrush Transfer { get; } = new(Color.FromRgb(30, 136, 229));
}
