using System.Diagnostics;
using JalveDex.Services;
#if MACCATALYST
using UIKit;
using WebKit;
using Foundation;
#endif
#if IOS || MACCATALYST || ANDROID
using LanreviaLogHandler.Services;
#endif

namespace JalveDex.Views.Popups
{
    public partial class HelpPopup : ContentView
    {
        private readonly Action? _onClose;

        public HelpPopup(Action? onClose = null)
        {
            _onClose = onClose;
            InitializeComponent();
            LoadContent();
            SetupEventHandlers();
        }

        private void LoadContent()
        {
            lblHelpTitle.Text = "HelpPopupMessages.Title".TranslateXaml<HelpPopup>();

            // Support
            string supportHome = PreferencesService.Instance.SupportHome ?? DefaultSupportHome;
            btnSupportHome.Text = supportHome;

            // Notice
            UpdateNoticeContent();

            // Data Privacy
            switchDataPrivacy.IsToggled = PreferencesService.Instance.DataPrivacyAllowed;
            UpdateDataPrivacyStatus();
        }

        private void SetupEventHandlers()
        {
            closeXButton.Clicked += OnCloseClicked;
            btnSupportHome.Clicked += OnSupportHomeClicked;
            btnViewLicenses.Clicked += OnViewLicensesClicked;
            btnNoticesOK.Clicked += OnNoticesOKClicked;
            switchDataPrivacy.Toggled += OnDataPrivacyToggled;
        }

        private void OnCloseClicked(object? sender, EventArgs e)
        {
            _onClose?.Invoke();
        }

        private async void OnSupportHomeClicked(object? sender, EventArgs e)
        {
            try
            {
                var url = PreferencesService.Instance.SupportHome ?? DefaultSupportHome;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        url = "https://" + url;
                        // Update the button text to show the full URL
                        btnSupportHome.Text = url;
                    }
                    // Open the URL in the default browser
#if IOS || ANDROID
                        await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(url));
#elif WINDOWS || MACCATALYST
                            // For Windows and macOS, use shell execute to open in default browser
                            try
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = url,
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                // If opening URL fails, try using Launcher as fallback
                                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(url));
                            }
#endif
                }
            }
            catch (Exception ex)
            {
                Logger.I($"HelpPopup: Failed to open support URL - {ex.Message}");
            }
        }

        private void OnViewLicensesClicked(object? sender, EventArgs e)
        {
            ShowLicensesHelpPage();
        }

        private void OnNoticesOKClicked(object? sender, EventArgs e)
        {
            // Return to main help page
            noticesContent.IsVisible = false;
            mainHelpContent.IsVisible = true;
        }

        private void OnDataPrivacyToggled(object? sender, ToggledEventArgs e)
        {
            PreferencesService.Instance.DataPrivacyAllowed = e.Value;
            UpdateDataPrivacyStatus();
        }

        /// <summary>
        /// Default support URL used when none specified in app.conf
        /// </summary>
        private const string DefaultSupportHome = "https://vendor.example/labelapp/support/testprinting";

        /// <summary>
        /// URL for the app on App Store
        /// </summary>
        private const string AppStoreUrl = "https://apps.apple.com/app/YOUR_APP_NAME/idYOUR_APP_ID";

        /// <summary>
        /// URL for the app on Google Play Store
        /// </summary>
        private const string PlayStoreUrl = "https://play.google.com/store/apps/details?id=YOUR_APP_ID";

        /// <summary>
        /// Updates the Notice help content with version and appropriate store URL
        /// </summary>
        private void UpdateNoticeContent()
        {
            try
            {
                // Update version number
                var version = AppInfo.VersionString;
                lblNoticeMsg.Text = $"HelpPopupMessages.NoticeMsg".TranslateXaml<HelpPopup>(
                    new[] { ("Variable_1", version) });

                // Update store URL based on platform
                UpdateStoreUrl();
            }
            catch (Exception ex)
            {
                Logger.I($"HelpPopup: Failed to update notice content - {ex.Message}");
                // Keep default fallback text if update fails
            }
        }

        /// <summary>
        /// Updates the store URL based on the current platform
        /// </summary>
        private void UpdateStoreUrl()
        {
            try
            {
                string storeUrl;
#if IOS || MACCATALYST
                    storeUrl = AppStoreUrl;
#elif ANDROID
                        storeUrl = PlayStoreUrl;
#else
                        // For Windows and other platforms, use a generic fallback
                        storeUrl = AppStoreUrl;
#endif
            }
            catch (Exception ex)
            {
                Logger.I($"HelpPopup: Failed to update store URL - {ex.Message}");
                // Keep default fallback URL if update fails
            }
        }

        /// <summary>
        /// Updates the data privacy status label
        /// </summary>
        private void UpdateDataPrivacyStatus()
        {
            lblDataPrivacyStatus.Text = PreferencesService.Instance.DataPrivacyAllowed
                ? "HelpPopupMessages.ConnectionsStatusOn".TranslateXaml<HelpPopup>()
                : "HelpPopupMessages.ConnectionsStatusOff".TranslateXaml<HelpPopup>();
        }

        /// <summary>
        /// Shows the licenses page within the help popup (inline navigation)
        /// </summary>
        private void ShowLicensesHelpPage()
        {
#if MACCATALYST
            ShowWebViewHelpPage();
#else
                // For other platforms, use inline expansion
                LicensesWebView.SizeChanged += OnLicensesWebViewSizeChanged;
                LoadLicensesHtmlInWebView();
                ShowLicensesSection();
#endif
        }

#if !MACCATALYST
            private void OnLicensesWebViewSizeChanged(object? sender, EventArgs e)
            {
                if (parentContainer is Border border && LicensesWebView.Height > border.Height * 0.8)
                {
                    // Stop listening to size changes once we've expanded
                    LicensesWebView.SizeChanged -= OnLicensesWebViewSizeChanged;
                    
                    // Delay slightly to ensure content is fully measured after HTML loads
                    Dispatcher.Dispatch(async () =>
                    {
                        await Task.Delay(100);
                        ExpandHelpPopupForLicenses();
                    });
                }
            }

            private void LoadLicensesHtmlInWebView()
            {
                try
                {
                    var buildVersion = LicenseParser.GetString("LicenseData.BuildVersionMessage");
                    var htmlContent = LicenseParser.GetFormattedLicensesForHtml(null, BriveRen.Client.LicenseCategory.SoftwareApp);

                    // Get file timestamp for Licenses.csv
                    var fileTimestamp = LicenseParser.GetFileTimestamp("Licenses.csv");
                    var timestampMessage = LicenseParser.GetString("LicenseData.FileTimestampMessage");
                    var timestampDisplay = fileTimestamp.HasValue
                        ? $"{timestampMessage}: {fileTimestamp.Value:yyyy-MM-dd HH:mm:ss} UTC"
                        : $"{timestampMessage}: Not available";

                    var version = VersionTracking.CurrentVersion;

                    var fullHtmlContent = $@"<!DOCTYPE html>
    <html>
    <head>
        <meta name='viewport' content='width=device-width, 
                    initial-scale=1.0, 
                    maximum-scale=1.0, 
                    user-scalable=no, 
                    viewport-fit=cover' />
        <style>
            body {{
                font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
                font-size: 14px;
                line-height: 1.4;
                margin: 0;
                padding: 20px 20px 60px 20px;
                background-color: white;
                color: black;
                overflow-y: auto;
                height: auto;
                min-height: 100vh;
                width: 100%;
            }}
            h1 {{
            font-size: 18px;
            margin-top: 0;
            margin-bottom: 8px;
            padding-bottom: 0px;
            padding-top: 10px;
            border-bottom: none;
            color: black;
            }}
            h2 {{
            font-size: 16px;
            border-bottom: 1px solid #ccc;
            padding-bottom: 4px;
            color: black;
            }}
            .ident {{
            font-size: 12px;
            margin: 10px 0;
            color: black;
            }}
            .timestamp {{
            font-size: 12px;
            color: #666666;
            margin: 10px 0;
            text-align: right;
            }}
            .entry {{
            margin-bottom: 20px;
            }}
            .copyright {{
            font-weight: bold;
            margin-top: 8px;
            color: black;
            }}
            .license {{
            font-weight: bold;
            margin: 4px 0;
            color: black;
            }}
            p {{
            margin: 4px 0 8px 0;
            color: black;
            }}
            a {{
            color: #0066cc;
            text-decoration: none;
            }}
            a:hover {{
            text-decoration: underline;
            color: #004499;
            }}
            img {{
            max-width: 100px;
            height: auto;
            margin-left: 10px;
            }}
        </style>
    </head>
    <body>
        <h1>{version} ({buildVersion})</h1>
        

        {htmlContent}
        <div class='ident'>{timestampDisplay}</div>
        <script>
        // Ensure content fits properly on mobile devices
        document.addEventListener('DOMContentLoaded', function() {{
            if (window.innerWidth < 768) {{
                document.body.style.fontSize = '13px';
                document.body.style.padding = '15px 15px 60px 15px';
            }}
    
            // Allow any content to scroll fully into view
            document.body.style.overflowX = 'hidden';
            document.body.style.paddingBottom = '140px';
        }});
        </script>
    </body>
    </html>";

                    LicensesWebView.Source = new HtmlWebViewSource
                    {
                        Html = fullHtmlContent
                    };
                }
                catch (Exception ex)
                {
                    Logger.I($"HelpPopup: Failed to load licenses HTML content in WebView - {ex.Message}");
                    // Fallback to plain text display if HTML fails
                    var fallbackHtml = $@"<!DOCTYPE html>
    <html>
    <body style='font-family: -apple-system, BlinkMacSystemFont, sans-serif; padding: 20px;'>
        <h2>10 Licenses</h2>
        <pre style='white-space: pre-wrap; font-size: 12px;'>{LicenseParser.GetLicensesDisplayString(null, BriveRen.Client.LicenseCategory.SoftwareApp)}</pre>
    </body>
    </html>";

                    LicensesWebView.Source = new HtmlWebViewSource
                    {
                        Html = fallbackHtml
                    };
                }
            }

            private void ExpandHelpPopupForLicenses()
            {
                try
                {
                    // Check if we have a Border parent (mobile HelpPopup)
                    if (parentContainer is Border border)
                    {
                        // Calculate new height to accommodate all licenses content (much more aggressive expansion)
                        var currentHeight = border.Height;
                        var targetHeight = Application.Current?.Windows?.FirstOrDefault()?.Height * 0.85 ?? 700; // Use 85% of screen height
                        var newHeight = Math.Max(targetHeight, currentHeight);

                        // Animate the expansion
                        border.Animate("expand", (v) => 
                        {
                            border.HeightRequest = v;
                        }, currentHeight, newHeight, 16, 250, Easing.CubicOut);
                    }
                }
                catch (Exception ex)
                {
                    Logger.I($"HelpPopup: Failed to expand popup for licenses - {ex.Message}");
                    // Fallback - just continue without expansion
                }
            }

#endif
    }
}
