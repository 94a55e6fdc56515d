using JalveDex.Resources.Languages;
using JalveDex.Services;
using JalveDex.Services.BriveRen;
using LanreviaLogHandler.Services;
using JalveDex.Services;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views.Popups;

/// <summary>
/// Modern SerialKeyPopup implementation using CommunityToolkit.Maui.Popup and BriveRen client
/// </summary>
public partial class SerialKeyPopup : Popup
{
    private readonly LicenseLimits _licenseLimits;
    /// <summary>
    /// Set when a fetch starts; the OK handler cancels it.
    /// </summary>
    private CancellationTokenSource? _fetchCancellationTokenSource;
    
    /// <summary>
    /// Holds the text last passed to SetErrorMessageWithLink.
    /// </summary>
    private string? _currentDisplayedError;
    
    private string? _serialNumber;

    /// <summary>
    /// Constructor
    /// </summary>
    public SerialKeyPopup()
    {
        InitializeComponent();
        _licenseLimits = new LicenseLimits();
        LoadContent();
    }

    /// <summary>
    /// Load popup content and localize text
    /// </summary>
    private void LoadContent()
    {
        lblMessageTitle.Text = "SerialKeyPopupMessages.Title".TranslateXaml<SerialKeyPopup>();
        lblMessage.Text = "SerialKeyPopupMessages.Message".TranslateXaml<SerialKeyPopup>();
        entrySerialNumber.Keyboard = Keyboard.Create(KeyboardFlags.None);

        btnOk.Text = "SerialKeyPopupMessages.Button_OK".TranslateXaml<SerialKeyPopup>();
        btnEnter.Text = AppResources.SerialKeyPopupMessages_Button_Enter;
        btnQuit.Text = AppResources.SerialKeyPopupMessages_Button_Quit;
        btnRetry.Text = AppResources.AppWords_RetryConnection;

        // Called from the constructor. The stored key arrives later, after the popup is already
        // built.
        LoadStoredSerialKey();
    }

    /// <summary>
    /// Load and display the stored serial key from secure storage
    /// </summary>
    private void LoadStoredSerialKey()
    {
        try
        {
            // Get the stored serial key from secure storage
            var storedSerialKeyTask = SecureStorage.GetAsync(LicensesConstant.SerialKey);
            
            Task.Run(async () =>
            {
                var storedSerialKey = await storedSerialKeyTask;
                
                // Update the UI on the main thread
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // A stored key is used only if it passes the same format check as typed input;
                    // otherwise the field stays empty.
                    if (!string.IsNullOrWhiteSpace(storedSerialKey) && LicenseKeyPage.IsValidLicenseFormat(storedSerialKey))
                    {
                        entrySerialNumber.Text = storedSerialKey;
                        // Keeps _serialNumber matching the field, so a Retry without edits uses
                        // the stored key.
                        _serialNumber = storedSerialKey; // Also store it in the field
                        
                        Logger.I("SerialKeyPopup: Loaded stored serial key and setting to 'Set for Activation' mode");
                        SetForSerialNumberActivation();
                    }
                    else
                    {
                        Logger.I("SerialKeyPopup: No valid stored serial key found");
                    }
                });
            });
        }
        catch (Exception ex)
        {
            Logger.I($"SerialKeyPopup: Failed to load stored serial key - {ex.Message}");
            // Don't show error to user, just continue with empty field
        }
    }

    /// <summary>
    /// Handle serial key text changes with real-time validation
    /// </summary>
    private void EntrySerialNumber_TextChanged(object? sender, TextChangedEventArgs e)
    {       
        // Any non-empty text returns the popup to activation mode. Clearing the field leaves the
        // current state as it is.
        if (!string.IsNullOrEmpty(entrySerialNumber.Text) && entrySerialNumber.Text.Length > 0)
        {
            // Restore the #2 state when user starts typing after error (idempotent)
            SetForSerialNumberActivation();
        }
    }

    /// <summary>
    /// Handle quit button click
    /// </summary>
    private async void BtnQuit_Clicked(object? sender, EventArgs e)
    {
        // Exit form popup only when the Quit button is hit
        await CloseAsync();
    }

    /// <summary>
    /// Handle OK button click (for error messages)
    /// </summary>
    private async void BtnOK_Clicked(object? sender, EventArgs e)
    {
        await CloseAsync();
        _fetchCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Handle Enter button click
    /// </summary>
    private void BtnEnter_Clicked(object? sender, EventArgs e)
    {
        _serialNumber = entrySerialNumber.Text?.Trim() ?? string.Empty;

        // Basic format _validation before fetching
        if (!LicenseKeyPage.IsValidLicenseFormat(_serialNumber))
        {
            Logger.I("SerialKeyPopup: Invalid license format");
            // A bad format is reported without starting a fetch, and the buttons stay visible.
            SetErrorMessageWithLink("SerialKeyPopupMessages.ErrorPrefix".TranslateXaml<SerialKeyPopup>() +
                "SerialKeyPopupMessages.Error_InvalidLicenseFormat".TranslateXaml<SerialKeyPopup>());
            return;
        }

        // The buttons are hidden while the fetch runs, so Enter and Retry cannot start a second
        // fetch.
        stackLayoutButtons.IsVisible = false;
        stackLayoutLoader.IsVisible = true;

        // background task to fetch license status / limits
        LicenseKeyPage.FetchAndUpdateLicenseInfo(_serialNumber, activity: true, cts =>
        {
            _fetchCancellationTokenSource = cts;
            Logger.I("SerialKeyPopup: license format string check pass");
        },
        (currentLimitInfo, licenseInfo) =>
        {
            Models.LabelDocument.SetLicenseInfo(licenseInfo);
            Logger.I($"SerialKeyPopup: license successfully validated and activated, information: {licenseInfo}");
            Logger.D($"SerialKeyPopup: currentLimitInfo: {currentLimitInfo}");
            CloseAsync();
        },
        (error, currentLimitInfo, licenseInfo) =>
        {
            // The error is shown through Dispatcher, so the labels change on the UI thread
            // whatever thread the callback runs on.
            _ = Dispatcher.DispatchAsync(async () =>
            {
                var errorMessage = $"SerialKeyPopupMessages.ErrorPrefix".TranslateXaml<SerialKeyPopup>() + 
                    error.TranslateXaml<SerialKeyPopup>();
                Logger.E($"SerialKeyPopup: license activation error: {error}, currentLimitInfo: {currentLimitInfo}");
                SetErrorMessageWithLink(errorMessage);
            });
        },
        dispatcher: Dispatcher);
    }

    /// <summary>
    /// Set the error message with basic errors.
    /// </summary>
    private void SetErrorMessageWithLink(string errorMessage)
    {
        _currentDisplayedError = errorMessage;
        lblMessageTitle.TextColor = Colors.Red;
        
        // Split the error message to find the phrase with the link
        const string linkPhrase = "SupportLicensing";
        const string destinationUrl = "https://vendor.example/support/licensing";
        
        if (errorMessage.Contains(linkPhrase))
        {
            // With one occurrence, Split returns the text before and after the phrase, and either
            // part may be an empty string.
            var parts = errorMessage.Split(new[] { linkPhrase }, StringSplitOptions.None);
            
            var formattedText = new FormattedString();
            
            // Add the first part
            if (parts.Length > 0)
            {
                formattedText.Spans.Add(new Span
                {
                    Text = parts[0],
                    TextColor = Colors.Red
                });
            }
            
            // Add the link part
            formattedText.Spans.Add(new Span
            {
                Text = linkPhrase,
                TextColor = Colors.Red,
                TextDecorations = TextDecorations.Underline,
            });
            // The link span was just added, so Last() returns it and no other span gets the URI.
            formattedText.Spans.Last().SetAccessibilityLink(new Uri(destinationUrl));
            
            // Add the remaining parts
            if (parts.Length > 1)
            {
                formattedText.Spans.Add(new Span
                {
                    Text = parts[1],
                    TextColor = Colors.Red
                });
            }
            
            // Each span carries its own red colour, so lblMessage.TextColor is not changed on this
            // path.
            lblMessage.FormattedText = formattedText;
        }
        else
        {
            lblMessage.Text = errorMessage;
            lblMessage.TextColor = Colors.Red;
        }
    }

    /// <summary>
    /// Callback for the retry button click event.
    /// </summary>
    private void BtnRetry_Clicked(object? sender, EventArgs e)
    {
        // Attempt to retry the link
        BtnEnter_Clicked(sender, e);
    }
}
