/*
 * Describes a label's size in inches and derives 96-dpi pixel and millimetre values from it. The
 * static UseMetric flag is shared by every instance and only changes which units FullDisplayName
 * shows; OnUnitChanged lets listeners refresh their text.
 */
namespace JalveDex.Models;

public class LabelSize
{
    private const double Dpi = 96.0;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Custom";
    public string Category { get; set; } = "Custom";
    public double WidthInches { get; set; }
    public double HeightInches { get; set; }

    // Margins in inches
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }

    // Corner radius in 96-dpi pixels
    public double CornerRadius { get; set; }
    public bool IsCustom { get; set; }

    private static bool useMetric;

    /// <summary>
    /// Show sizes in millimeters instead of inches; setting it raises OnUnitChanged
    /// </summary>
    public static bool UseMetric
    {
        get => useMetric;
        // The event fires on every set, even when the value stays the same.
        set { useMetric = value; OnUnitChanged?.Invoke(); }
    }

    /// <summary>
    /// Because the event is static, it keeps each subscriber reachable until that subscriber
    /// unsubscribes.
    /// </summary>
    public static event Action? OnUnitChanged;

    /// <summary>
    /// At 96 pixels per inch, the 2.25 by 1.25 inch address label is 216 by 120 px.
    /// </summary>
    public double WidthPixels => WidthInches * Dpi;
    public double HeightPixels => HeightInches * Dpi;
    public double MarginTopPixels => MarginTop * Dpi;
    public double MarginBottomPixels => MarginBottom * Dpi;
    public double MarginLeftPixels => MarginLeft * Dpi;
    public double MarginRightPixels => MarginRight * Dpi;
    public double WidthMm => Math.Round(WidthInches * 25.4, 2);
    public double HeightMm => Math.Round(HeightInches * 25.4, 2);

    /// <summary>
    /// For the address label this gives "Address Label (57.15 x 31.75 mm)" or "Address Label (2.25"
    /// x 1.25")". The # digits drop trailing zeros, so 4 inches shows as 101.6 mm.
    /// </summary>
    public string FullDisplayName => UseMetric
        ? $"{Name} ({WidthMm:0.##} x {HeightMm:0.##} mm)"
        : $"{Name} ({WidthInches:0.###}\" x {HeightInches:0.###}\")";

    /// <summary>
    /// Makes a shallow copy that keeps the same Id.
    /// </summary>
    public LabelSize Clone() => (LabelSize)MemberwiseClone();

    /// <summary>
    /// Built-in sizes, new instances on every call
    /// </summary>
    public static List<LabelSize> GetDefaultSizes() => new()
    {
        new LabelSize { Id = "address_2.25x1.25", Name = "Address Label", Category = "Standard", WidthInches = 2.25, HeightInches = 1.25 },
        new LabelSize { Id = "shipping_4x6", Name = "Shipping Label", Category = "Standard", WidthInches = 4, HeightInches = 6 },
        new LabelSize { Id = "barcode_2x1", Name = "Barcode Label", Category = "Standard", WidthInches = 2, HeightInches = 1 },
        new LabelSize { Id = "badge_4x3", Name = "Name Badge", Category = "Standard", WidthInches = 4, HeightInches = 3 },
    };
}
