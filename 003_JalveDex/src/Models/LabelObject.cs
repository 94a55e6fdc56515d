/*
 * Abstract observable base for label items. It is serialized with System.Text.Json polymorphism,
 * and each subclass's type discriminator is its LabelObjectType name, so renaming an enum member
 * changes the JSON that is written and stops data saved earlier from being read.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.Models;

/// <summary>
/// Base of every object placed on a label (position and size in 96-dpi pixels)
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(TextLabelObject), nameof(LabelObjectType.Text))]
[JsonDerivedType(typeof(BarcodeLabelObject), nameof(LabelObjectType.Barcode))]
[JsonDerivedType(typeof(ImageLabelObject), nameof(LabelObjectType.Image))]
[JsonDerivedType(typeof(ShapeLabelObject), nameof(LabelObjectType.Shape))]
[JsonDerivedType(typeof(CounterLabelObject), nameof(LabelObjectType.Counter))]
[JsonDerivedType(typeof(DateTimeLabelObject), nameof(LabelObjectType.DateTime))]
[JsonDerivedType(typeof(AddressLabelObject), nameof(LabelObjectType.Address))]
public abstract partial class LabelObject : ObservableObject
{
    /// <summary>
    /// Each new object gets a fresh GUID string; when an object is read from JSON, the stored Id
    /// replaces it.
    /// </summary>
    [ObservableProperty]
    private string id = Guid.NewGuid().ToString();

    [ObservableProperty]
    private double x;

    [ObservableProperty]
    private double y;

    [ObservableProperty]
    private double width = 100;

    [ObservableProperty]
    private double height = 50;

    [ObservableProperty]
    private double rotation;

    [ObservableProperty]
    private int zIndex;

    [ObservableProperty]
    private bool isLocked;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// The setter is not public, so System.Text.Json does not set it when reading; the derived
    /// constructor, as in AddressLabelObject, supplies the value.
    /// </summary>
    public LabelObjectType ObjectType { get; protected set; }

    /// <summary>
    /// Copy with a new Id, offset by 10 px
    /// </summary>
    public abstract LabelObject Clone();
}
