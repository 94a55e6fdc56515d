/*
 * Shows short-lived UI over the current page: a dropdown menu anchored under a button inside a
 * root Grid, and modal message popups that return an integer. Only one menu can be open at a time.
 * Three static fields hold its popup, the full-size overlay Grid that catches outside taps, and
 * the Grid it was added to, and CloseMenu clears them. ShowMenuAsync closes any open menu before
 * building a new one, and the message methods find the first window that has a page and show a
 * MessagePopup there.
 */
using JalveDex.Models;
using JalveDex.Views.Popups;
using LanreviaLogHandler;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Layouts;
using CommunityToolkit.Maui.Extensions;

namespace JalveDex.Utilities
{
    public static class UIUtility
    {
        private static MenuPopup _activeMenuView;
        private static Grid _activeMenuOverlay;
        private static Grid _activeRootGrid;

        public static async Task ShowMenuAsync(Grid rootGrid, Button anchorButton, string[] items, Func<string, Task> onItemSelected)
        {
            if (anchorButton == null || rootGrid == null) return;

            // Closing first keeps the static fields tied to a single menu. The old overlay's
            // removal is queued with its own references, so it cannot remove the new overlay.
            CloseMenu();

            // The menu closes before the handler runs, so a handler that opens another menu or a
            // popup starts from a clean state.
            var menu = new MenuPopup(items, async (item) =>
            {
                CloseMenu();
                await onItemSelected(item);
            });

            _activeMenuView = menu;
            _activeRootGrid = rootGrid;

            var overlay = new Grid
            {
                BackgroundColor = Colors.Transparent,
                InputTransparent = false,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            _activeMenuOverlay = overlay;

            var tap = new TapGestureRecognizer();
            // A tap on the overlay closes the menu only if it falls outside the menu's rectangle,
            // found by adding offsets from the menu up to the overlay; taps inside leave the menu
            // open.
            tap.Tapped += (s, e) =>
            {
                var location = e.GetPosition(overlay);
                if (location != null)
                {
                    var p = location.Value;
                    var b = menu.Bounds;
                    var rel = menu.GetRelativePosition(overlay);
                    var rect = new Rect(rel.X, rel.Y, b.Width, b.Height);
                    if (!rect.Contains(p))
                    {
                        CloseMenu();
                    }
                }
            };
            overlay.GestureRecognizers.Add(tap);

            menu.RequestClose += (s, e) => CloseMenu();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // This layout ignores taps on its own empty area so they reach the overlay's
                // recognizer, while CascadeInputTransparent false keeps the menu itself
                // interactive.
                var absLayout = new AbsoluteLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    InputTransparent = true,
                    CascadeInputTransparent = false
                };

                var pos = anchorButton.GetRelativePosition(rootGrid);
                // The menu sits 2 pixels under the anchor's bottom edge and is sized to its
                // content. For example, a 30-high button at (40, 100) puts the menu at (40, 132).
                AbsoluteLayout.SetLayoutBounds(menu, new Rect(pos.X, pos.Y + anchorButton.Height + 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutFlags(menu, AbsoluteLayoutFlags.None);

                absLayout.Children.Add(menu);
                overlay.Children.Add(absLayout);
                rootGrid.Children.Add(overlay);

                // The overlay spans every row and column of the root grid, or one of each when
                // none are defined, so it covers the whole grid.
                Grid.SetRowSpan(overlay, rootGrid.RowDefinitions.Count > 0 ? rootGrid.RowDefinitions.Count : 1);
                Grid.SetColumnSpan(overlay, rootGrid.ColumnDefinitions.Count > 0 ? rootGrid.ColumnDefinitions.Count : 1);
                Grid.SetRow(overlay, 0);
                Grid.SetColumn(overlay, 0);

                // The menu starts invisible and 10 pixels higher, then fades and slides into place
                // over 150 ms. The animation is not awaited, so the method returns before it ends.
                menu.Opacity = 0;
                menu.TranslationY = -10;
                _ = Task.WhenAll(
                    menu.FadeTo(1, 150, Easing.CubicOut),
                    menu.TranslateTo(0, 0, 150, Easing.CubicOut)
                );
            });
        }

        public static void CloseMenu()
        {
            if (_activeMenuOverlay != null && _activeRootGrid != null)
            {
                // Copies are taken because the removal runs later on the main thread while the
                // fields are cleared right away. With no menu open, only the fields are reset.
                var rootGrid = _activeRootGrid;
                var overlay = _activeMenuOverlay;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (rootGrid.Children.Contains(overlay))
                    {
                        rootGrid.Children.Remove(overlay);
                    }
                });
            }
            _activeMenuOverlay = null;
            _activeMenuView = null;
            _activeRootGrid = null;
        }

        public static async Task<int> ShowMessage(string msgText, MessageType msgType = MessageType.Information)
        {
            try
            {
                var popupView = new MessagePopup("JalveDex", msgText, msgType);
                
                // Uses the first window that has a page; with none, nothing is shown and 0 is
                // returned.
                var mainPage = Application.Current?.Windows.FirstOrDefault(w => w.Page != null)?.Page;
                
                if (mainPage != null)
                {
                    var result = await mainPage.ShowPopupAsync<object>(popupView, new PopupOptions { Shape = null });
                    
                    // Any result that is not an int gives 0, and so do exceptions, which are
                    // logged.
                    if (result.Result is int i)
                    {
                        return i;
                    }
                    return 0;
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
            return 0;
        }

        /// <summary>
        /// Same flow as ShowMessage, but always with the app-update message type and a callback
        /// passed through to the popup.
        /// </summary>
        public static async Task<int> ShowMessageUpdate(string msgText, Action<object> processCallbackAction = null)
        {
            try
            {
                var popupView = new MessagePopup("JalveDex", msgText, MessageType.AppUpdate, processCallbackAction);

                var mainPage = Application.Current?.Windows.FirstOrDefault(w => w.Page != null)?.Page;
                
                if (mainPage != null)
                {
                    var result = await mainPage.ShowPopupAsync<object>(popupView, new PopupOptions { Shape = null });
                    
                    if (result.Result is int i)
                    {
                        return i;
                    }
                    return 0;
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
            return 0;
        }
    }
}
