/*
 * Shows a fixed palette of 15 colors as tappable swatches in three rows of five inside
 * ColorListContainer. Tapping a swatch stores it as SelectedColor and raises OnClosed with it,
 * while cancel raises OnClosed with the color the popup was opened with. Listeners therefore
 * always receive a color, whichever way the popup closes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace JalveDex.Views.Popups;

public partial class TextColorPopup : ContentView
{
    public Color SelectedColor { get; private set; }
    public event Action<Color>? OnClosed;

    public TextColorPopup(string title, Color currentColor)
    {
        InitializeComponent();
        lblTitle.Text = title;
        SelectedColor = currentColor;

        BuildColorButtons();
    }

    private void BuildColorButtons()
    {
        var colors = new List<Color>
        {
            Colors.Black,
            Color.FromArgb("#262E37"),
            Color.FromArgb("#404040"),
            Color.FromArgb("#595959"),
            Color.FromArgb("#999999"),
            Color.FromArgb("#EEEEEE"),
            Colors.White,
            Color.FromArgb("#34eb43"),
            Color.FromArgb("#fa2235"),
            Color.FromArgb("#350cb5"),
            Color.FromArgb("#35aeb1"),
            Color.FromArgb("#fa6b0c"),
            Color.FromArgb("#bd37f5"),
            Color.FromArgb("#9d7278"),
            Color.FromArgb("#e7e210")
        };

        // The palette fills the grid row by row. For example, row 2, column 3 maps to index 2 × 5
        // + 3 = 13.
        const int rows = 3, cols = 5;
        for (int r = 0; r < rows; r++)
        {
            var hbox = new HorizontalStackLayout
            {
                Spacing = 6,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            for (int c = 0; c < cols; c++)
            {
                int idx = r * cols + c;
                // This guard stops a row early if the palette has fewer entries than rows × cols;
                // with 15 colors every cell is filled.
                if (idx >= colors.Count) break;

                var color = colors[idx];
                // The Border gives rounded corners and a tap target, and the inner BoxView paints
                // the color.
                var swatch = new Border
                {
                    StrokeThickness = 0,
                    BackgroundColor = Colors.Transparent,
                    WidthRequest = 50,
                    HeightRequest = 50,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    StrokeShape = new RoundRectangle { CornerRadius = 4 },
                    Content = new BoxView { Color = color },
                    Stroke = Colors.Black.WithAlpha(0.1f)
                };

                var tap = new TapGestureRecognizer();
                // color is declared inside the loop body, so each lambda captures its own swatch
                // color rather than the last one.
                tap.Tapped += (_, _) => OnColorSelected(color);
                swatch.GestureRecognizers.Add(tap);

                hbox.Children.Add(swatch);
            }

            ColorListContainer.Children.Add(hbox);
        }
    }

    void OnColorSelected(Color color)
    {
        SelectedColor = color;
        OnClosed?.Invoke(SelectedColor);
    }

    void OnCancelClicked(object sender, EventArgs e)
    {
        OnClosed?.Invoke(SelectedColor);
    }
}
