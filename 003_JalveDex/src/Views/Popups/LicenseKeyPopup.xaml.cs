/*
 * Shows a license key prompt that reformats the entry as it is typed and checks the key through
 * LicenseService. On each text change, only letters and digits are kept, uppercased, capped at 20
 * and grouped in fours with dashes, and Activate is enabled only while text remains. Activating
 * swaps the buttons for a loader, closes the popup on success and restores the controls with an
 * error message otherwise. Quit ends the whole application.
 */
using System.Text;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using JalveDex.Services;
using JalveDex.Core;
using LanreviaLogHandler;

namespace JalveDex.Views.Popups;

public partial class LicenseKeyPopup : Popup
{
    private LicenseService _licenseService;
    /// <summary>
    /// Guards against reentry, since assigning entryLicenseKey.Text inside the text-changed handler
    /// raises that same event again.
    /// </summary>
    private bool _isUpdatingText;

    public LicenseKeyPopup()
    {
        // Resolved from the app-wide service provider; GetService yields null when LicenseService
        // is not registered.
        _licenseService = MauiProgram.Services.GetService<LicenseService>();

        InitializeComponent();
        LoadContent();
    }

    private void LoadContent()
    {
        lblMessageTitle.Text = "JalveDex";
        lblMessage.Text = "License Key";
        btnEnter.Text = "Activate";
        btnQuit.Text = "Quit";
    }


    // Handlers

    async private void BtnEnter_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Buttons hidden and entry locked while validation runs, so a second click cannot
            // start another validation; both failure paths below undo these three changes.
            stackLayoutButtons.IsVisible = false;
            stackLayoutLoader.IsVisible = true;
            entryLicenseKey.IsEnabled = false;
            string? licenseKey = entryLicenseKey.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(licenseKey))
            {
                bool isValid = await _licenseService.ValidateAsync(licenseKey);

                if (isValid)
                {
                    // Invoked only if an action is registered, and before CloseAsync, so the
                    // settings refresh runs first.
                    ActionSingleton.Instance.UpdateSettingsUIAction?.Invoke();
                    await CloseAsync();
                } else {
                    stackLayoutLoader.IsVisible = false;
                    stackLayoutButtons.IsVisible = true;
                    entryLicenseKey.IsEnabled = true;
                    lblMessage.Text = "Invalid license key. Please re-enter.";
                }
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
            stackLayoutLoader.IsVisible = false;
            stackLayoutButtons.IsVisible = true;
            entryLicenseKey.IsEnabled = true;
            lblMessage.Text = "Invalid license key. Please re-enter.";
        }
    }

    private void EntryLicenseKeyTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingText) return;

        try
        {
            _isUpdatingText = true;

            // Captured before the text is rewritten so the caret can be put back afterward.
            int cursorPosition = entryLicenseKey.CursorPosition;
            
            string? newText = e.NewTextValue;
            // Returning here still runs the finally block, so the guard flag is cleared.
            if (newText is null) return;

            // Build cleanText from scratch by filtering valid characters
            StringBuilder cleanTextBuilder = new StringBuilder(newText.Length);
            foreach (char c in newText)
            {
                if (char.IsLetterOrDigit(c))
                {
                    cleanTextBuilder.Append(char.ToUpperInvariant(c));
                }
            }

            // Set character limit
            string cleanText = cleanTextBuilder.Length > 20
                ? cleanTextBuilder.ToString(0, 20)
                : cleanTextBuilder.ToString();

            // Build output string with dashes every 4 characters
            StringBuilder result = new StringBuilder();
            // Example: "ab12-cd3!" cleans to "AB12CD3" and becomes "AB12-CD3"; a full 20-character
            // key gives five groups, 24 characters long.
            for (int i = 0; i < cleanText.Length; i += 4)
            {
                if (i > 0)
                    result.Append('-');

                int len = Math.Min(4, cleanText.Length - i);
                result.Append(cleanText.Substring(i, len));
            }

            string finalText = result.ToString();

            // Only update text if it's different to avoid infinite loop
            if (finalText != entryLicenseKey.Text)
            {
                entryLicenseKey.Text = finalText;

                // Adjust cursor position safely
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Clamped because formatting can shorten the text below the old caret, e.g.
                    // caret 9 with a finalText of length 7 becomes 7.
                    entryLicenseKey.CursorPosition = Math.Min(cursorPosition, finalText.Length);
                });
            }
            
            // Enable activate button only if text is not empty
            btnEnter.IsEnabled = !string.IsNullOrWhiteSpace(finalText);
            btnEnter.Opacity = btnEnter.IsEnabled ? 1.0 : 0.5;
        }
        finally
        {
            _isUpdatingText = false;
        }
    }

    private void BtnQuit_Clicked(object sender, EventArgs e)
    {
        Application.Current.Quit();
    }
}
