/*
 * Describes a picture element on a label: its path, raw bytes, original width and height and an
 * aspect-ratio flag, all as observable generated properties. The constructor sets a default 100 by
 * 100 size.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace JalveDex.Models;

public partial class ImageLabelObject : LabelObject
{
    [ObservableProperty]
    private string? imagePath;

    /// <summary>
    /// The loaded image object is excluded from JSON, while the path and bytes are saved.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private ImageSource? imageSource;

    [ObservableProperty]
    private bool maintainAspectRatio = true;

    [ObservableProperty]
    private double originalWidth;

    [ObservableProperty]
    private double originalHeight;

    [ObservableProperty]
    private byte[]? imageBytes;

    public ImageLabelObject()
    {
        ObjectType = LabelObjectType.Image;
        Width = 100;
        Height = 100;
    }

    /// <summary>
    /// The copy gets a new Id and a 10-unit offset. ImageBytes is an array, so both objects share
    /// one buffer.
    /// </summary>
    public override LabelObject Clone()
    {
        return new ImageLabelObject
        {
            Id = Guid.NewGuid().ToString(),
            X = X + 10,
            Y = Y + 10,
            Width = Width,
            Height = Height,
            Rotation = Rotation,
            ZIndex = ZIndex,
            ImagePath = ImagePath,
            ImageSource = ImageSource,
            MaintainAspectRatio = MaintainAspectRatio,
            OriginalWidth = OriginalWidth,
            OriginalHeight = OriginalHeight,
            ImageBytes = ImageBytes
        };
    }
}
