/*
 * Shows a product registration page in a popup and records the registration when the page reaches
 * its thank-you address. RegisterProduct builds the browser, a close button and the popup, and
 * hooks RegisterProductReceived to the browser's navigation event. That handler reads the serial
 * number from the query string with ExtractQueryParam, saves it in Preferences and closes the
 * popup. The browser and popup live in fields so the handler and the close button can reach them.
 */
using JalveDex.Views.Popups;
using LanreviaLogHandler;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;

namespace JalveDex.Services
{
    public class ProductService
    {
        private ALBrowser _regBrowser = null;
        private Popup _popup = null;

        public async Task RegisterProduct()
        {

            try
            {
                // The address comes from the JALVEDEX_REGISTRATION_URL environment variable when
                // it is set, and from a fixed default otherwise.
                _regBrowser = new ALBrowser(Environment.GetEnvironmentVariable("JALVEDEX_REGISTRATION_URL") ?? "https://registration.example/product-registration");
                _regBrowser.NavigatingReceived += RegisterProductReceived;

                _regBrowser.WidthRequest = 700;
                _regBrowser.HeightRequest = 600;

                var _closeBtn = new Button
                {
                    Text = "X",
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Start,
                    TextColor = Colors.Black,
                    Background = Colors.Transparent,
                    BorderColor = Colors.Transparent
                };
                _closeBtn.Clicked += (sender, e) =>
                {
                    _popup.CloseAsync();
                };

                var _layout = new StackLayout();
                _layout.Children.Add(_closeBtn);
                _layout.Children.Add(_regBrowser);


                var _border = new Border
                {
                    Stroke = Colors.Black,
                    StrokeThickness = 1,
                    Background = Colors.White,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                    {
                        CornerRadius = 0,
                    },
                    Content = _layout,
                    Padding = 0,
                };

                // Tapping outside cannot dismiss it, so only the X button or a successful
                // registration closes it.
                _popup = new Popup
                {
                    Content = _border,
                    BackgroundColor = Colors.Transparent,
                    WidthRequest = 700,
                    HeightRequest = 600,
                    CanBeDismissedByTappingOutsideOfPopup = false,
                    Padding = 0,
                };
                await Application.Current.MainPage.ShowPopupAsync(_popup, new PopupOptions() { Shape = null });
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the popup is logged and swallowed.
                LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// An async void event handler that goes on only when the sender is a Uri, and ignores
        /// every navigation whose address lacks reg_thank_you.
        /// </summary>
        public async void RegisterProductReceived(object sender, EventArgs e)
        {
            if (sender is not Uri _uri)
                return;

            if (_uri.ToString().Contains("reg_thank_you"))
            {
                LogHandler.LogInfo("Registration form submitted");

                var _serial = ExtractQueryParam(_uri, "serial");

                // Without a serial, nothing is saved and the popup stays open.
                if (string.IsNullOrWhiteSpace(_serial))
                    return;

                Preferences.Set("pref_product_serial_number", _serial);
                Preferences.Set("pref_is_product_registered", true);

                if (_regBrowser != null)
                {
                    _popup?.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Returns the unescaped value of the first query pair whose key matches
        /// case-insensitively, or an empty string: for ?Serial=AB%2012&amp;x=1 and "serial" it
        /// gives "AB 12". Pairs with no '=' or with more than one are skipped.
        /// </summary>
        private static string ExtractQueryParam(Uri uri, string paramName)
        {
            try
            {
                var queryParams = uri.Query.TrimStart('?').Split('&');

                foreach (var param in queryParams)
                {
                    var splitted = param.Split('=');

                    if (splitted.Length == 2 && string.Equals(splitted[0], paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        return Uri.UnescapeDataString(splitted[1]);
                    }
                }

            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }

            return string.Empty;
        }
    }
}
