/*
 * A list cell that keeps a checkbox reference and paints its view a fixed color when selected, or
 * transparent otherwise.
 */
using MauiColors = Microsoft.Maui.Graphics.Colors;

namespace JalveDex.CustomViews;

public class CustomViewCell : ViewCell
{
    public CheckBox CheckBoxRef { get; set; }

    public CustomViewCell() { }

    public void UpdateBackground(bool isSelected) => View.BackgroundColor = isSelected ? Color.FromRgb(240, 227, 216) : MauiColors.Transparent;
}
