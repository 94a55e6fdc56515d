/*
 * Describes a saved or built-in label template: its label size, its serialized label content and
 * its display text. GetBuiltInTemplates pairs four preset templates with the default sizes.
 */
namespace JalveDex.Models;

public class LabelTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Category { get; set; } = "Custom";
    /// <summary>
    /// Defaults to a fresh 2.25 by 1.25 inch Address Label size, the first entry of
    /// GetDefaultSizes.
    /// </summary>
    public LabelSize Size { get; set; } = LabelSize.GetDefaultSizes().First();
    public string? LabelData { get; set; } // LabelDocument as camelCase JSON
    public bool IsBuiltIn { get; set; }
    public string? FilePath { get; set; }
    public DateTime ModifiedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// For the built-in address template in inch mode, this reads "Address · Address Label (2.25" x
    /// 1.25")".
    /// </summary>
    public string DisplayInfo => $"{Category} · {Size.FullDisplayName}";

    public static List<LabelTemplate> GetBuiltInTemplates()
    {
        // Templates take their sizes by index, so they rely on GetDefaultSizes keeping the
        // address, shipping, barcode and badge order. The built-in templates carry no LabelData.
        var sizes = LabelSize.GetDefaultSizes();
        return new List<LabelTemplate>
        {
            new() { Id = "builtin_address", Name = "Address Label", Description = "Name and address", Category = "Address", Size = sizes[0], IsBuiltIn = true },
            new() { Id = "builtin_shipping", Name = "Shipping Label", Description = "Address with a barcode", Category = "Shipping", Size = sizes[1], IsBuiltIn = true },
            new() { Id = "builtin_barcode", Name = "Product Barcode", Description = "Product name with a barcode", Category = "Barcode", Size = sizes[2], IsBuiltIn = true },
            new() { Id = "builtin_badge", Name = "Name Badge", Description = "Name and job title", Category = "Name Badge", Size = sizes[3], IsBuiltIn = true },
        };
    }
}
