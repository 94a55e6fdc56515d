/*
 * Builds a vertical menu in code from an array of strings. Each item becomes a transparent Grid of
 * height ButtonHeight holding a Label. Each Grid gets a tap recognizer that passes the item's
 * index to OnMenuItemClicked, and a pointer recognizer that tints the row on hover and clears it
 * on exit. The fields are set before InitializeComponent, and BuildMenu runs after it because it
 * needs MenuContainer.
 */
using System;
using Microsoft.Maui.Controls;

namespace JalveDex.Views.Popups;

public partial class MenuPopup : ContentView
{
    public event EventHandler? RequestClose;
    private readonly string[] _menuItems;
    private readonly Action<string> _onItemSelected;

    public MenuPopup(string[] menuItems, Action<string> onItemSelected)
    {
        _menuItems = menuItems;
        _onItemSelected = onItemSelected;
        InitializeComponent();
        
        BuildMenu();
    }

    private void BuildMenu()
    {
        // Clearing first keeps a repeated call from adding a second set of rows.
        MenuContainer.Clear();

        for (int i = 0; i < _menuItems.Length; i++)
        {
            var item = _menuItems[i];
            var isLast = i == _menuItems.Length - 1;

            var grid = new Grid
            {
                BackgroundColor = Colors.Transparent,
                HeightRequest = ButtonHeight
            };

            var menuLabel = new Label
            {
                Text = item,
                TextColor = ColorDefinitions.TextColor,
                FontSize = FontSizes.Body,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 0, 20, 0)
            };

            grid.Add(menuLabel);

            // Add tap gesture to the grid
            var tapGesture = new TapGestureRecognizer();
            // The for loop's i is a single variable shared by all the lambdas. Without this copy,
            // every tap would pass the value i has after the loop; with three items, every row
            // would report 3.
            var index = i; // Capture loop variable
            tapGesture.Tapped += (s, e) => OnMenuItemClicked(index);
            grid.GestureRecognizers.Add(tapGesture);

            // Add hover effects for better visual feedback
            var pointerGesture = new PointerGestureRecognizer();
            // Pointer events fire only where a pointer exists, so on touch-only devices rows get
            // no hover tint.
            pointerGesture.PointerEntered += (s, e) => grid.BackgroundColor = Color.FromArgb("#CCE4F7");
            pointerGesture.PointerExited += (s, e) => grid.BackgroundColor = Colors.Transparent;
            grid.GestureRecognizers.Add(pointerGesture);

            MenuContainer.Add(grid);
        }
    }
}
