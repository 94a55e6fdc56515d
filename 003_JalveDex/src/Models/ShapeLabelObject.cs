/*
 * Models a drawn shape element on a label, with its shape kind, fill, outline colour and outline
 * width, all held as toolkit observable properties. A new shape defaults to an 80 by 80 box, and
 * Clone creates a copy.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.Models
{
    /// <summary>
    /// Represents a shape object on the label (rectangles, circles, etc.)
    /// </summary>
    public partial class ShapeLabelObject : LabelObject
    {
        [ObservableProperty]
        private string shapeType = "Circle";

        [ObservableProperty]
        private Color fillColor = Colors.White;

        [ObservableProperty]
        private Color strokeColor = Colors.Black;

        [ObservableProperty]
        private double strokeWidth = 2;

        public ShapeLabelObject()
        {
            ObjectType = LabelObjectType.Shape;
            Width = 80;
            Height = 80;
        }

        public override LabelObject Clone()
        {
            // The copy gets a fresh Id and is placed 10 units right and down from the source. All
            // size, rotation, stacking and style values are carried over.
            return new ShapeLabelObject
            {
                Id = Guid.NewGuid().ToString(),
                X = X + 10,
                Y = Y + 10,
                Width = Width,
                Height = Height,
                Rotation = Rotation,
                ZIndex = ZIndex,
                ShapeType = ShapeType,
                FillColor = FillColor,
                StrokeColor = StrokeColor,
                StrokeWidth = StrokeWidth
            };
        }
    }
}
