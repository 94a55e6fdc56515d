/*
 * Builds a popup menu from a string array, where each exact "-" entry becomes a thin separator
 * line and every other entry becomes a tappable row. Tapping a row passes its text to the callback
 * given at construction and then raises RequestClose, so the host must subscribe to that event to
 * dismiss the popup. The root border is sized by arithmetic on the row counts and the longest
 * label, not by measuring the layout.
 */
namespace JalveDex.Views.Popups;

public partial class MenuPopup : ContentView
{
    private readonly Action<string> _onItemSelected;
    private readonly string[] _menuItems;

    /// <summary>
    /// Raised after the selection callback, once per tap.
    /// </summary>
    public event EventHandler? RequestClose;

    public MenuPopup(string[] menuItems, Action<string> onItemSelected)
    {
        InitializeComponent();
        _menuItems = menuItems;
        _onItemSelected = onItemSelected;
        BuildMenu();
    }

    private void BuildMenu()
    {
        // Clearing first means a repeated call replaces the rows instead of appending to them.
        MenuContainer.Children.Clear();

        int itemCount = 0;
        int separatorCount = 0;
        int maxLabelWidth = 0;

        foreach (var item in _menuItems)
        {
            // Only an exact "-" counts as a separator, so "--" or " - " shows as an ordinary row.
            if (item == "-")
            {
                // Separator
                separatorCount++;
                var separator = new BoxView
                {
                    HeightRequest = 1,
                    Color = Color.FromArgb("#E0E0E0"),
                    Margin = new Thickness(4, 4)
                };
                MenuContainer.Children.Add(separator);
            }
            else
            {
                itemCount++;

                // Track max label width for estimation
                if (item.Length > maxLabelWidth)
                    maxLabelWidth = item.Length;

                // Menu item
                var label = new Label
                {
                    Text = item,
                    TextColor = Color.FromArgb("#333333"),
                    FontSize = 14,
                    Padding = new Thickness(12, 10),
                    BackgroundColor = Colors.Transparent,
                    InputTransparent = true
                };

                // The label is input-transparent, so taps and pointer events reach this border,
                // which holds the gestures.
                var itemContainer = new Border
                {
                    BackgroundColor = Colors.Transparent,
                    StrokeThickness = 0,
                    Padding = 0,
                    Content = label
                };

                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += (s, e) =>
                {
                    // The foreach variable is fresh on each pass, so each row's handler reports
                    // its own text.
                    _onItemSelected?.Invoke(item);
                    RequestClose?.Invoke(this, EventArgs.Empty);
                };
                itemContainer.GestureRecognizers.Add(tapGesture);

                // Hover effect
                var pointerGesture = new PointerGestureRecognizer();
                pointerGesture.PointerEntered += (s, e) => itemContainer.BackgroundColor = Color.FromArgb("#F0F0F0");
                pointerGesture.PointerExited += (s, e) => itemContainer.BackgroundColor = Colors.Transparent;
                itemContainer.GestureRecognizers.Add(pointerGesture);

                MenuContainer.Children.Add(itemContainer);
            }
        }

        // Calculate heights: items at 38px each, separators at 9px each (1 + 8 margin)
        double contentHeight = (itemCount * 38) + (separatorCount * 9) + 16;

        // Estimate width: ~9px per character at 14px font, plus padding
        double estimatedWidth = Math.Max(180, (maxLabelWidth * 9) + 40);

        // Example: three items, one separator and a longest label of 20 characters give a width of
        // max(180, 220) = 220 and a height of 3*38 + 9 + 16 = 139; an empty array gives 180 by 16.
        RootBorder.WidthRequest = estimatedWidth;
        RootBorder.HeightRequest = contentHeight;
    }
}
