/*
 * Builds a modal color picker in code and keeps one selected color in sync across a preview box, a
 * hex entry, three RGB sliders and a palette of preset swatches. Each edit path (dragging a
 * slider, typing a 7- or 9-character hex value, tapping a swatch) writes _selectedColor and then
 * calls UpdateUI. UpdateUI pushes that color back into the other controls while _isUpdating mutes
 * the change handlers those writes fire. The Select and Cancel buttons report the outcome through
 * events and the OnClosed callback, which gets null on cancel. Static helpers convert between
 * Color and hex text, writing #RRGGBB for opaque colors and #AARRGGBB otherwise.
 */
using Microsoft.Maui.Layouts;
using JalveDex.Core;

namespace JalveDex.CustomViews;

/// <summary>
/// Custom Color Picker Popup for transparent/semi-transparent colors
/// Displays as a modal overlay with color preview and color code input
/// </summary>
public class ColorPickerPopup : ContentView
{
    /// <summary>
    /// Every control shows this value: handlers change it first and then redraw the controls from
    /// it through UpdateUI.
    /// </summary>
    private Color _selectedColor = Colors.White;
    private readonly BoxView _previewBox;
    private readonly Entry _hexEntry;
    private readonly Slider _redSlider;
    private readonly Slider _greenSlider;
    private readonly Slider _blueSlider;
    private readonly Label _redLabel;
    private readonly Label _greenLabel;
    private readonly Label _blueLabel;
    /// <summary>
    /// Set only while UpdateUI writes to the controls, so slider and entry handlers can tell their
    /// own edits from user input and return early. Without it, moving a slider would rewrite the
    /// entry, which would reparse and move the sliders again.
    /// </summary>
    private bool _isUpdating;
    
    // Common colors palette
    private static readonly Color[] CommonColors = new[]
    {
        Colors.White, Colors.Black, Colors.Red, Colors.Green, Colors.Blue, Colors.Yellow,
        Colors.Orange, Colors.Purple, Colors.Pink, Colors.Cyan, Colors.Brown, Colors.Gray,
        Colors.LightGray, Colors.DarkGray, Colors.Transparent,
        Color.FromArgb("#FF0000"), Color.FromArgb("#00FF00"), Color.FromArgb("#0000FF"),
        Color.FromArgb("#FFFF00"), Color.FromArgb("#FF00FF"), Color.FromArgb("#00FFFF"),
        Color.FromArgb("#800000"), Color.FromArgb("#008000"), Color.FromArgb("#000080"),
        Color.FromArgb("#808000"), Color.FromArgb("#800080"), Color.FromArgb("#008080"),
        Color.FromArgb("#C0C0C0"), Color.FromArgb("#808080"),
        Color.FromArgb("#FFA500"), Color.FromArgb("#A52A2A"), Color.FromArgb("#DEB887"),
        Color.FromArgb("#5F9EA0"), Color.FromArgb("#7FFF00"), Color.FromArgb("#D2691E"),
        Color.FromArgb("#FF7F50"), Color.FromArgb("#6495ED"), Color.FromArgb("#DC143C"),
        Color.FromArgb("#00CED1")
    };

    /// <summary>
    /// Select raises ColorSelected and then OnClosed, in that order. Cancel raises Cancelled and
    /// then OnClosed with null, so an OnClosed handler can tell the two apart. Nothing in this
    /// class removes the overlay, so that is left to whoever handles these callbacks.
    /// </summary>
    public event EventHandler<Color> ColorSelected;
    public event EventHandler Cancelled;
    public Action<Color> OnClosed;

    /// <summary>
    /// A null initialColor falls back to white. Each control starts from that color before any
    /// handler is attached, so building the view runs no change logic.
    /// </summary>
    public ColorPickerPopup(Color initialColor = null)
    {
        _selectedColor = initialColor ?? Colors.White;

        // Preview box to show current color
        _previewBox = new BoxView
        {
            Color = _selectedColor,
            WidthRequest = 60,
            HeightRequest = 60,
            CornerRadius = 8
        };

        // Hex color entry
        _hexEntry = new Entry
        {
            Text = ColorToHex(_selectedColor),
            WidthRequest = 100,
            HorizontalTextAlignment = TextAlignment.Center
        };
        // Attached after Text is set in the initializer, so the starting hex text is not parsed
        // back into a color.
        _hexEntry.TextChanged += OnHexEntryChanged;

        // RGB Sliders
        _redSlider = new Slider(0, 255, _selectedColor.Red * 255)
        {
            MinimumTrackColor = Colors.Red
        };
        // Slider ranges are 0–255 and channels are 0–1, so each channel is scaled by 255. Green
        // 0.5 starts the slider at 127.5.
        _greenSlider = new Slider(0, 255, _selectedColor.Green * 255)
        {
            MinimumTrackColor = Colors.Green
        };
        _blueSlider = new Slider(0, 255, _selectedColor.Blue * 255)
        {
            MinimumTrackColor = Colors.Blue
        };

        // Labels truncate rather than round, so a channel of 0.5 shows as 127, matching the
        // integers OnSliderChanged reads from the sliders.
        _redLabel = new Label { Text = $"R: {(int)(_selectedColor.Red * 255)}", FontSize = 12 };
        _greenLabel = new Label { Text = $"G: {(int)(_selectedColor.Green * 255)}", FontSize = 12 };
        _blueLabel = new Label { Text = $"B: {(int)(_selectedColor.Blue * 255)}", FontSize = 12 };

        // Attached only after the initial slider values are set, so constructing the view does not
        // fire OnSliderChanged.
        _redSlider.ValueChanged += OnSliderChanged;
        _greenSlider.ValueChanged += OnSliderChanged;
        _blueSlider.ValueChanged += OnSliderChanged;

        // Common colors grid
        var colorsGrid = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Center,
            AlignItems = FlexAlignItems.Center,
        };

        // Each preset becomes a small bordered tile. The transparent tile gets a gray border and a
        // marker glyph, since its fill alone would not show.
        foreach (var color in CommonColors)
        {
            var colorButton = new Border
            {
                BackgroundColor = color,
                WidthRequest = 28,
                HeightRequest = 28,
                Margin = new Thickness(2),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                Stroke = color == Colors.Transparent ? Colors.Gray : Colors.LightGray,
                StrokeThickness = 1,
            };

            // Transparent indicator for transparent color
            if (color == Colors.Transparent)
            {
                colorButton.Content = new Label
                {
                    Text = "∅",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray,
                    FontSize = 14
                };
            }

            var tapGesture = new TapGestureRecognizer();
            // foreach gives each iteration its own color variable, so each tile's lambda selects
            // its own preset rather than the last one.
            tapGesture.Tapped += (s, e) => SelectColor(color);
            colorButton.GestureRecognizers.Add(tapGesture);
            colorsGrid.Add(colorButton);
        }

        // OK and Cancel buttons
        var okButton = new Button
        {
            Text = "Select",
            BackgroundColor = Color.FromArgb("#E85D04"),
            TextColor = Colors.White,
            WidthRequest = 100
        };
        // Hands out the current _selectedColor, whatever edit path set it last.
        okButton.Clicked += (s, e) =>
        {
            ColorSelected?.Invoke(this, _selectedColor);
            OnClosed?.Invoke(_selectedColor);
        };

        var cancelButton = new Button
        {
            Text = LanguageResourceManager.LBL_CANCEL,
            BackgroundColor = Colors.LightGray,
            TextColor = Colors.Black,
            WidthRequest = 100
        };
        // OnClosed gets null here instead of a color to signal that nothing was chosen.
        cancelButton.Clicked += (s, e) =>
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
            OnClosed?.Invoke(null);
        };

        // RGB sliders grid with labels
        var rgbGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(50)),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 4
        };
        // Column 0 is a fixed 50 units for the channel label and column 1 takes the rest for the
        // slider, one row per channel.
        rgbGrid.Add(_redLabel, 0, 0);
        rgbGrid.Add(_redSlider, 1, 0);
        rgbGrid.Add(_greenLabel, 0, 1);
        rgbGrid.Add(_greenSlider, 1, 1);
        rgbGrid.Add(_blueLabel, 0, 2);
        rgbGrid.Add(_blueSlider, 1, 2);

        // Main layout
        var overlay = new Grid
        {
            BackgroundColor = Color.FromArgb("#80000000"), // Semi-transparent overlay
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };

        // Content panel
        var panel = new Border
        {
            BackgroundColor = Colors.White,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Stroke = Colors.LightGray,
            StrokeThickness = 1,
            Padding = new Thickness(20),
            WidthRequest = 380,
            HeightRequest = 520,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        // Stacks title, preview plus hex row, sliders, scrollable palette and buttons inside a
        // panel fixed at 380×520. The palette scroll view is capped at 120 high so the full preset
        // list fits without growing the panel.
        var panelContent = new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                new Label { Text = "Color Picker", FontSize = 18, FontAttributes = FontAttributes.Bold },

                // Preview and Hex entry row
                new HorizontalStackLayout
                {
                    Spacing = 16,
                    HorizontalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Border
                        {
                            // The preview is wrapped in its own border so light colors and white
                            // still show an outline against the white panel.
                            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                            Stroke = Colors.LightGray,
                            StrokeThickness = 1,
                            Content = _previewBox
                        },
                        new VerticalStackLayout
                        {
                            Spacing = 4,
                            VerticalOptions = LayoutOptions.Center,
                            Children =
                            {
                                new Label { Text = "Hex Value", FontSize = 12 },
                                _hexEntry
                            }
                        }
                    }
                },

                // RGB Sliders
                new VerticalStackLayout
                {
                    Spacing = 8,
                    Children =
                    {
                        new Label { Text = "RGB Values", FontSize = 14, FontAttributes = FontAttributes.Bold },
                        rgbGrid
                    }
                },

                // Common colors
                new VerticalStackLayout
                {
                    Spacing = 8,
                    Children =
                    {
                        new Label { Text = "Common Colors", FontSize = 14, FontAttributes = FontAttributes.Bold },
                        new ScrollView
                        {
                            Content = colorsGrid,
                            HeightRequest = 120
                        }
                    }
                },

                // Buttons
                new HorizontalStackLayout
                {
                    Spacing = 12,
                    HorizontalOptions = LayoutOptions.Center,
                    Children = { cancelButton, okButton }
                }
            }
        };

        // The half-transparent overlay grid fills the host and dims what lies behind it, while the
        // centered panel carries the controls.
        panel.Content = panelContent;
        overlay.Children.Add(panel);
        Content = overlay;
    }

    /// <summary>
    /// Used by palette taps. It rewrites the hex entry as well, since the user did not type this
    /// value.
    /// </summary>
    private void SelectColor(Color color)
    {
        _selectedColor = color;
        UpdateUI(true);
    }

    private void OnSliderChanged(object sender, ValueChangedEventArgs e)
    {
        if (_isUpdating) return;
        
        // Slider values are truncated to whole channels: a drag to 200.9 gives 200. Alpha is taken
        // from the current selection, because no slider controls it. UpdateUI then moves the
        // sliders to these integer values.
        _selectedColor = Color.FromRgba((int)_redSlider.Value, (int)_greenSlider.Value, (int)_blueSlider.Value, (int)(_selectedColor.Alpha * 255));
        UpdateUI(true);
    }

    private void OnHexEntryChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating) return;
        
        // A null entry becomes an empty string, and a missing leading '#' is added, so "FF8800" is
        // read as "#FF8800".
        var hex = _hexEntry.Text?.Trim() ?? "";
        if (!hex.StartsWith("#")) hex = "#" + hex;
        
        try
        {
            // Only full #RRGGBB (7 chars) or #AARRGGBB (9 chars) is parsed. Partial input such as
            // "#FF8" is ignored while the user is still typing, and the last valid color stays
            // selected.
            if (hex.Length == 7 || hex.Length == 9)
            {
                _selectedColor = Color.FromArgb(hex);
                // The entry is left untouched so the text and caret the user is editing are not
                // replaced by the formatted value.
                UpdateUI(false); // Don't update hex entry since user is typing it
            }
        }
        catch
        {
            // Invalid hex, keep current selection
        }
    }

    /// <summary>
    /// updateHex is false only on the hex-typing path. _isUpdating brackets every write below,
    /// because each Value or Text assignment can raise the change handlers wired in the
    /// constructor.
    /// </summary>
    private void UpdateUI(bool updateHex = true)
    {
        _isUpdating = true;
        
        _previewBox.Color = _selectedColor;
        
        if (updateHex)
        {
            _hexEntry.Text = ColorToHex(_selectedColor);
        }
        
        _redSlider.Value = _selectedColor.Red * 255;
        _greenSlider.Value = _selectedColor.Green * 255;
        _blueSlider.Value = _selectedColor.Blue * 255;
        
        _redLabel.Text = $"R: {(int)(_selectedColor.Red * 255)}";
        _greenLabel.Text = $"G: {(int)(_selectedColor.Green * 255)}";
        _blueLabel.Text = $"B: {(int)(_selectedColor.Blue * 255)}";
        
        _isUpdating = false;
    }

    public static string ColorToHex(Color color)
    {
        // The transparent preset has a fixed eight-digit string, so the entry shows it with zero
        // alpha.
        if (color == Colors.Transparent)
            return "#00000000";
        
        // Channels are truncated, matching the labels: 0.5 becomes 127, written as 7F.
        int r = (int)(color.Red * 255);
        int g = (int)(color.Green * 255);
        int b = (int)(color.Blue * 255);
        // Opaque orange (255,165,0) gives "#FFA500". Red at alpha 0.5 gives a = 127 and
        // "#7FFF0000". Both lengths are the ones OnHexEntryChanged accepts.
        int a = (int)(color.Alpha * 255);
        
        // Opaque colors as #RRGGBB, others keep their alpha as #AARRGGBB
        return a < 255 ? $"#{a:X2}{r:X2}{g:X2}{b:X2}" : $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Unlike OnHexEntryChanged, no length is checked: any text Color.FromArgb accepts is used,
    /// with a '#' added when missing. Null, blank or unparseable input gives white instead of
    /// throwing.
    /// </summary>
    public static Color HexToColor(string hex)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(hex))
                return Colors.White;
            
            hex = hex.Trim();
            if (!hex.StartsWith("#"))
                hex = "#" + hex;
            
            return Color.FromArgb(hex);
        }
        catch
        {
            return Colors.White;
        }
    }
}
