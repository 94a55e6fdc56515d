/*
 * Flat storage form of LabelSize. FromLabelSize and ToLabelSize copy every stored field across,
 * and ToLabelSize fills in text fields that are null.
 */
namespace JalveDex.Models;

/// <summary>
/// Stored form of a label size (CustomLabelSizes.json, ModifiedBuiltInSizes.json)
/// </summary>
public class LabelSizeDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Category { get; set; }
    public double WidthInches { get; set; }
    public double HeightInches { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public double CornerRadius { get; set; }
    public bool IsCustom { get; set; }

    public static LabelSizeDto FromLabelSize(LabelSize size) => new()
    {
        Id = size.Id,
        Name = size.Name,
        Category = size.Category,
        WidthInches = size.WidthInches,
        HeightInches = size.HeightInches,
        MarginTop = size.MarginTop,
        MarginBottom = size.MarginBottom,
        MarginLeft = size.MarginLeft,
        MarginRight = size.MarginRight,
        CornerRadius = size.CornerRadius,
        IsCustom = size.IsCustom
    };

    /// <summary>
    /// A stored entry with no Id gets a new GUID on each conversion, so its Id differs between
    /// loads. A missing Name or Category becomes "Custom", and missing numbers read as 0.
    /// </summary>
    public LabelSize ToLabelSize() => new()
    {
        Id = Id ?? Guid.NewGuid().ToString(),
        Name = Name ?? "Custom",
        Category = Category ?? "Custom",
        WidthInches = WidthInches,
        HeightInches = HeightInches,
        MarginTop = MarginTop,
        MarginBottom = MarginBottom,
        MarginLeft = MarginLeft,
        MarginRight = MarginRight,
        CornerRadius = CornerRadius,
        IsCustom = IsCustom
    };
}
