/*
 * Builds a color picker entirely in code: three 0–255 sliders with value labels, a hex entry, a
 * preview box, a close icon and an OK button, all inside a rounded white border. Slider changes
 * and hex input both go through UpdateUI, which refreshes the value labels and the preview and can
 * rewrite the hex text. The sliders hold the color state, and OK raises ColorSelected with their
 * current values. The close icon raises Cancelled. The constructor builds every control first and
 * then applies the initial color (red when none is given) through SelectColor.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System;

namespace JalveDex.CustomViews;

public class ColorPickerPopup : ContentView
{
    public event EventHandler<Color>? ColorSelected;
    public event EventHandler? Cancelled;

    private Label lblTitle;
    private Slider redSlider;
    private Slider greenSlider;
    private Slider blueSlider;
    private Label lblRedValue;
    private Label lblGreenValue;
    private Label lblBlueValue;
    private Entry hexEntry;
    private BoxView previewBox;

    public ColorPickerPopup(Color? initialColor = null)
    {
        lblTitle = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };

        var closeIcon = new Label { Text = "✕", FontSize = 16, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += btn_close_Tapped;
        closeIcon.GestureRecognizers.Add(closeTap);

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        header.Add(lblTitle, 0, 0);
        header.Add(closeIcon, 1, 0);

        previewBox = new BoxView { HeightRequest = 48, CornerRadius = 6 };

        redSlider = new Slider { Minimum = 0, Maximum = 255 };
        greenSlider = new Slider { Minimum = 0, Maximum = 255 };
        blueSlider = new Slider { Minimum = 0, Maximum = 255 };
        lblRedValue = new Label { WidthRequest = 36, HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };
        lblGreenValue = new Label { WidthRequest = 36, HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };
        lblBlueValue = new Label { WidthRequest = 36, HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };

        // Seven characters fit "#RRGGBB"; six hex digits typed without the '#' also fit, and
        // OnHexEntryChanged adds the '#' before parsing.
        hexEntry = new Entry { Placeholder = "#RRGGBB", MaxLength = 7 };

        var sliderRows = new VerticalStackLayout { Spacing = 8 };
        foreach (var (name, slider, valueLabel) in new[] { ("R", redSlider, lblRedValue), ("G", greenSlider, lblGreenValue), ("B", blueSlider, lblBlueValue) })
        {
            var row = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
            };
            row.Add(new Label { Text = name, VerticalOptions = LayoutOptions.Center }, 0, 0);
            row.Add(slider, 1, 0);
            row.Add(valueLabel, 2, 0);
            // All three sliders share one handler, because UpdateUI reads every slider regardless
            // of which one moved.
            slider.ValueChanged += OnSliderChanged;
            sliderRows.Add(row);
        }

        hexEntry.TextChanged += OnHexEntryChanged;

        var okButton = new Button { Text = "OK" };
        okButton.Clicked += btn_ok_Clicked;

        Content = new Border
        {
            Padding = 16,
            WidthRequest = 320,
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { header, previewBox, sliderRows, hexEntry, okButton }
            }
        };

        lblTitle.Text = "Color Picker";
        // This must run after all controls are assigned, since SelectColor and the handlers it
        // triggers touch the sliders, the labels, the entry and the preview.
        SelectColor(initialColor ?? Colors.Red);
    }

    private void SelectColor(Color color)
    {
        // The method returns without effect when the sliders have not been created yet.
        if (redSlider == null) return;

        // Components are scaled from 0–1 and truncated, then clamped to 0–255. For example, a Red
        // of 0.5 gives (int)127.5 = 127, and any value outside 0–1 is pinned to 0 or 255.
        var r = Math.Min(Math.Max((int)(color.Red * 255), 0), 255);
        var g = Math.Min(Math.Max((int)(color.Green * 255), 0), 255);
        var b = Math.Min(Math.Max((int)(color.Blue * 255), 0), 255);
        redSlider.Value = r;
        greenSlider.Value = g;
        blueSlider.Value = b;
        hexEntry.Text = $"#{r:X2}{g:X2}{b:X2}";
        UpdateUI();
    }

    private void OnSliderChanged(object sender, ValueChangedEventArgs e)
    {
        UpdateUI();
    }

    private void OnHexEntryChanged(object sender, TextChangedEventArgs e)
    {
        if (redSlider == null) return;

        // Input is only applied once it reaches exactly seven characters including the '#'.
        // Shorter partial text is ignored, so the sliders don't jump while the user types.
        var hex = hexEntry.Text?.Trim();
        if (string.IsNullOrEmpty(hex)) return;

        if (!hex.StartsWith("#")) hex = "#" + hex;

        try
        {
            if (hex.Length == 7) // #RRGGBB
            {
                // Convert.ToInt32 with base 16 throws on non-hex characters, and the catch below
                // swallows that. For example, "#FF8000" gives 255, 128 and 0.
                var r = Convert.ToInt32(hex.Substring(1, 2), 16);
                var g = Convert.ToInt32(hex.Substring(3, 2), 16);
                var b = Convert.ToInt32(hex.Substring(5, 2), 16);

                redSlider.Value = r;
                greenSlider.Value = g;
                blueSlider.Value = b;
                // Passing false skips rewriting the hex text from this call.
                UpdateUI(false);
            }
        }
        catch
        {
            // Ignore invalid hex
        }
    }

    private void UpdateUI(bool updateHex = true)
    {
        if (redSlider == null) return;

        // The casts truncate slider doubles; a slider at 127.8 reads as 127.
        var r = (int)redSlider.Value;
        var g = (int)greenSlider.Value;
        var b = (int)blueSlider.Value;

        lblRedValue.Text = r.ToString();
        lblGreenValue.Text = g.ToString();
        lblBlueValue.Text = b.ToString();

        if (updateHex)
        {
            // X2 gives two uppercase hex digits per channel, so 255, 128, 0 becomes "#FF8000".
            hexEntry.Text = $"#{r:X2}{g:X2}{b:X2}";
        }

        previewBox.Color = Color.FromRgb(r, g, b);
    }

    private void btn_close_Tapped(object s, EventArgs e)
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }


    private void btn_ok_Clicked(object s, EventArgs e)
    {
        // The result comes from the slider positions, not from the hex entry text.
        var r = (int)redSlider.Value;
        var g = (int)greenSlider.Value;
        var b = (int)blueSlider.Value;

        var color = Color.FromRgb(r, g, b);
        ColorSelected?.Invoke(this, color);
    }
}
