/*
 * Colours a connection indicator from a boolean, one way only.
 */
using System.Globalization;

namespace JalveDex.Converters;

// ConnectedColor / DisconnectedColor of Colors.xaml
public class BoolToConnectedColorConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives the first colour; false, null or any other value gives the second.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Color.FromArgb(value is true ? "#4CAF50" : "#F44336");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
