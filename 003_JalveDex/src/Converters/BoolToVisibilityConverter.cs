using System.Globalization;

namespace JalveDex.Converters;

// MAUI has no Visibility: true shows the element (IsVisible), anything else hides it
public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Non-bool values, null included, hide the element. ConvertBack passes the bool through
    /// unchanged.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true;
}
