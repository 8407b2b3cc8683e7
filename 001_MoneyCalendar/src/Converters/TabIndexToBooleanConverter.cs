/*
 * The ConverterParameter carries a tab index as text. Convert yields true only when the bound
 * index parses and equals it, and ConvertBack writes that index back.
 */
using System.Globalization;
using System.Windows.Data;

namespace Money_Calendar.Converters;

/// <summary>Converts between a selected tab index and a per-tab boolean.</summary>
public sealed class TabIndexToBooleanConverter : IValueConverter {
  public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
    if (value is not int index || parameter is null)
      return false;
    return int.TryParse(parameter.ToString(), out var p) && index == p;
  }

  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
    // A false or non-bool value returns Binding.DoNothing. A tab being deselected therefore never
    // overwrites the index set by the newly selected tab.
    if (value is not bool b || !b || parameter is null)
      return Binding.DoNothing;
    return int.TryParse(parameter.ToString(), out var p) ? p : Binding.DoNothing;
  }
}
