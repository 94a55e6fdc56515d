/*
 * Maps a label object kind to a short glyph for the insert toolbar. It converts one way only.
 */
using System.Globalization;
using JalveDex.Models;

namespace JalveDex.Converters;

// The glyphs of the insert toolbar (MainPage.xaml)
public class ObjectTypeToIconConverter : IValueConverter
{
    /// <summary>
    /// Null, or a value outside these seven cases, yields an empty string, so the button shows no
    /// glyph.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        LabelObjectType.Text => "T",
        LabelObjectType.Barcode => "|||",
        LabelObjectType.Address => "✉",
        LabelObjectType.Image => "🖼",
        LabelObjectType.Shape => "◯",
        LabelObjectType.Counter => "#",
        LabelObjectType.DateTime => "📅",
        _ => string.Empty
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
