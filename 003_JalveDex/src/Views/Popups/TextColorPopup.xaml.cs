/*
 * Shows a popup listing twelve named colors and reports the user's pick. The constructor sets the
 * title and the starting SelectedColor, then builds one tappable row per option into
 * ColorListContainer. Tapping a row stores its color, hides parentContainer and raises OnClosed
 * with that color. Cancel also hides the popup but raises OnClosed with null, so subscribers must
 * treat null as no choice.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace JalveDex.Views.Popups
{
    public partial class TextColorPopup : ContentView
    {
        /// <summary>
        /// The order of this array is the top-to-bottom order of the rows.
        /// </summary>
        private static readonly (string Name, Color Color)[] ColorOptions = new (string Name, Color Color)[]
        {
            ("White", Color.FromArgb("#FFFFFF")),
            ("Red", Color.FromArgb("#FF0000")),
            ("Blue", Color.FromArgb("#0000FF")),
            ("Green", Color.FromArgb("#008000")),
            ("Orange", Color.FromArgb("#FFA500")),
            ("Purple", Color.FromArgb("#800080")),
            ("Gray", Color.FromArgb("#808080")),
            ("Black", Color.FromArgb("#000000")),
            ("Yellow", Color.FromArgb("#FFFF00")),
            ("Light Gray", Color.FromArgb("#D3D3D3")),
            ("Light Blue", Color.FromArgb("#ADD8E6")),
            ("Light Green", Color.FromArgb("#90EE90"))
        };

        public event Action<Color> OnClosed;

        /// <summary>
        /// The black default only lasts until the constructor overwrites it with the caller's
        /// current color.
        /// </summary>
        public Color SelectedColor { get; private set; } = Color.FromArgb("#000000");

        public TextColorPopup(string title, Color currentColor)
        {
            InitializeComponent();
            // This takes the caller's color as given, so it need not be one of the listed options.
            SelectedColor = currentColor;
            lblTitle.Text = title;
            BuildColorButtons();
        }

        private void BuildColorButtons()
        {
            foreach (var (name, swatch) in ColorOptions)
            {
                // Light swatches get the darker #AAAAAA stroke instead of #CCCCCC, so their circle
                // edge still shows against the white row background.
                bool isLight = swatch.Equals(Colors.White)
                    || swatch.Equals(Colors.Transparent)
                    || swatch.Equals(Color.FromArgb("#FFFF00"))
                    || swatch.Equals(Color.FromArgb("#D3D3D3"))
                    || swatch.Equals(Color.FromArgb("#ADD8E6"))
                    || swatch.Equals(Color.FromArgb("#90EE90"));
                string strokeHex = isLight ? "#AAAAAA" : "#CCCCCC";

                var circle = new Border
                {
                    BackgroundColor = swatch.Equals(Colors.Transparent) ? Colors.White : swatch,
                    WidthRequest = 22,
                    HeightRequest = 22,
                    StrokeShape = new RoundRectangle { CornerRadius = 11 },
                    Stroke = new SolidColorBrush(Color.FromArgb(strokeHex)),
                    StrokeThickness = 2
                };

                var label = new Label
                {
                    Text = name,
                    FontSize = 15,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Colors.Black
                };

                var row = new HorizontalStackLayout
                {
                    Spacing = 12,
                    Padding = new Thickness(12, 10),
                    Children = { circle, label }
                };

                var item = new Border
                {
                    Content = row,
                    BackgroundColor = Colors.White,
                    Stroke = new SolidColorBrush(Color.FromArgb("#000000")),
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 12 }
                };

                var tap = new TapGestureRecognizer();
                // The foreach variable is fresh on each pass, so each row's handler reports its
                // own swatch rather than the last one in the list.
                tap.Tapped += (_, _) => OnColorSelected(swatch);
                item.GestureRecognizers.Add(tap);

                ColorListContainer.Children.Add(item);
            }
        }

        private void OnColorSelected(Color color)
        {
            SelectedColor = color;
            // The view is hidden, not removed. The event fires after hiding, so handlers see the
            // popup already closed.
            parentContainer.IsVisible = false;
            OnClosed?.Invoke(color);
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            parentContainer.IsVisible = false;
            // Null marks a cancel; SelectedColor keeps whatever value it already had.
            OnClosed?.Invoke(null);
        }
    }
}
