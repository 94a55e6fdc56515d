/*
 * A text element on a label. Each annotated field becomes a generated public property that raises
 * change notifications, so editing panels and the canvas can follow edits. The constructor fixes
 * the element type and a default 150×30 size. Clone builds an independent copy that shifts 10
 * units right and down.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.Models;

public partial class TextLabelObject : LabelObject
{
    /// <summary>
    /// The toolkit generates the public Content property from this field, and the other annotated
    /// fields below get theirs the same way.
    /// </summary>
    [ObservableProperty]
    private string content = "Text";

    [ObservableProperty]
    private string fontFamily = "Arial";

    [ObservableProperty]
    private double fontSize = 14;

    [ObservableProperty]
    private bool isBold;

    [ObservableProperty]
    private bool isItalic;

    [ObservableProperty]
    private bool isUnderline;

    [ObservableProperty]
    private Color textColor = Colors.Black;

    [ObservableProperty]
    private Color backgroundColor = Colors.Transparent;

    [ObservableProperty]
    private TextAlignmentOption textAlignment = TextAlignmentOption.Left;

    [ObservableProperty]
    private VerticalAlignmentOption verticalAlignment = VerticalAlignmentOption.Top;

    [ObservableProperty]
    private double letterSpacing;

    [ObservableProperty]
    private bool isVertical; // printed rotated by 270 degrees

    [ObservableProperty]
    private bool showBorder;

    public TextLabelObject()
    {
        ObjectType = LabelObjectType.Text;
        Width = 150;
        Height = 30;
    }

    /// <summary>
    /// The copy gets a fresh Guid Id and is placed at (X + 10, Y + 10), so a copy of an element at
    /// (20, 40) lands at (30, 50). Every text field declared in this class is copied across.
    /// </summary>
    public override LabelObject Clone()
    {
        return new TextLabelObject
        {
            Id = Guid.NewGuid().ToString(),
            X = X + 10,
            Y = Y + 10,
            Width = Width,
            Height = Height,
            Rotation = Rotation,
            ZIndex = ZIndex,
            Content = Content,
            FontFamily = FontFamily,
            FontSize = FontSize,
            IsBold = IsBold,
            IsItalic = IsItalic,
            IsUnderline = IsUnderline,
            TextColor = TextColor,
            BackgroundColor = BackgroundColor,
            TextAlignment = TextAlignment,
            VerticalAlignment = VerticalAlignment,
            LetterSpacing = LetterSpacing,
            IsVertical = IsVertical,
            ShowBorder = ShowBorder
        };
    }
}
