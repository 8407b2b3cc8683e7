/*
 * Negates a bool for two-way bindings in both directions. Any non-bool value, including null,
 * becomes false rather than being passed through.
 */
using System.Globalization;
using System.Windows.Data;

namespace Money_Calendar.Converters;

public sealed class InverseBooleanConverter : IValueConverter {
  public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    => value is bool b ? !b : false;

  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    => value is bool b ? !b : false;
}
