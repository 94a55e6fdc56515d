/*
 * Asks for a license key, checks its format and then starts activation through
 * LicenseKeyPage.FetchAndUpdateLicenseInfo. While the fetch runs, the buttons are hidden and a
 * loader is shown. The helper takes three callbacks. The first hands over the fetch's
 * CancellationTokenSource, which is kept so Quit can cancel. On success, the license info is
 * marked as activation in progress, passed to LabelDocument.SetLicenseInfo, and the popup closes.
 * On error, the title and message turn red, the title shows the translated prefix and error, and
 * the popup closes. Editing the key resets the colors and title, clearing any earlier error
 * display.
 */
using JalveDex.Resources.Languages;
using JalveDex.Services;
using JalveDex.Services.BriveRen;
using CommunityToolkit.Maui.Views;
using LanreviaLogHandler.Services;
namespace JalveDex.Views.Popups;

public partial class LicenseKeyPopup : Popup
{
    private readonly LicenseLimits _licenseLimits;
    private CancellationTokenSource? _fetchCancellationTokenSource;
    private string? _licenseKey;
    public LicenseKeyPopup()
    {
        InitializeComponent();
        _licenseLimits = new LicenseLimits();
        LoadContent();
    }

    private void LoadContent()
    {
        lblMessageTitle.Text = "LicenseKeyPopupMessages.Title".TranslateXaml<LicenseKeyPopup>();
        lblMessage.Text = "LicenseKeyPopupMessages.Message".TranslateXaml<LicenseKeyPopup>();
        // KeyboardFlags.None gives a keyboard without auto-capitalization, spellcheck or
        // suggestions, so the key is entered exactly as typed.
        entryLicenseKey.Keyboard = Keyboard.Create(KeyboardFlags.None);

        btnEnter.SetLocalizedTranslation(AppResources.LicenseKeyPopupMessages_Button_OK);
        btnQuit.SetLocalizedTranslation(AppResources.LicenseKeyPopupMessages_Button_Quit);
    }
    private void BtnEnter_Clicked(object? sender, EventArgs e)
    {
        // A null entry becomes an empty string and surrounding spaces are removed, so "  ABC  " is
        // checked as "ABC".
        _licenseKey = entryLicenseKey.Text?.Trim() ?? string.Empty;
        if (LicenseKeyPage.IsValidLicenseFormat(_licenseKey))
        {
            stackLayoutButtons.IsVisible = false;
            stackLayoutLoader.IsVisible = true;

            LicenseKeyPage.FetchAndUpdateLicenseInfo(_licenseKey, activity: true, cts =>
            {
                // Until this callback runs the field stays null, and Quit then has nothing to
                // cancel.
                _fetchCancellationTokenSource = cts;
                Logger.I("LicenseKeyPopup: license format string check pass");
            },
            (currentLimitInfo, licenseInfo) =>
            {
                // The flag is set before SetLicenseInfo, so the stored info already carries it.
                licenseInfo.ActivationInProgress = true;
                Models.LabelDocument.SetLicenseInfo(licenseInfo);
                Logger.I($"LicenseKeyPopup: license successfully validated and activated, information: {licenseInfo}");
                Logger.D($"LicenseKeyPopup: currentLimitInfo: {currentLimitInfo}");
                CloseAsync();
            },
            (error, currentLimitInfo, licenseInfo) =>
            {
                lblMessageTitle.TextColor = Colors.Red;
                lblMessage.TextColor = Colors.Red;
                lblMessageTitle.Text = "LicenseKeyPopupMessages.ErrorPrefix".TranslateXaml<LicenseKeyPopup>() +
                    error.TranslateXaml<LicenseKeyPopup>();
                Logger.E($"LicenseKeyPopup: license activation error: {error}, currentLimitInfo: {currentLimitInfo}");
                CloseAsync();
            },
            dispatcher: Dispatcher);
        }
        else
        {
            Logger.I("LicenseKeyPopup: Invalid license format");
            // When the format is invalid no fetch starts and the buttons stay visible, so the user
            // can edit the key and press Enter again.
            lblMessageTitle.TextColor = Colors.Red;
            lblMessage.TextColor = Colors.Red;
            lblMessageTitle.Text = AppResources.LicenseKeyPopupMessages_Error_InvalidLicenseFormat;
        }
    }
    private void EntryLicenseKeyTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Colors are reset on every edit to clear a red error. The title then depends on whether
        // the entry holds any text.
        lblMessageTitle.TextColor = ColorDefinitions.TextColor;
        lblMessage.TextColor = ColorDefinitions.TextColor;
        if (entryLicenseKey.Text != null && entryLicenseKey.Text.Length > 0)
            lblMessageTitle.Text = "LicenseKeyPopupMessages.Title".TranslateXaml<LicenseKeyPopup>();
        else
            lblMessageTitle.Text = "LicenseKeyPopupMessages.TitleEmpty".TranslateXaml<LicenseKeyPopup>();
    }
    private void BtnQuit_Clicked(object? sender, EventArgs e)
    {
        // The null-conditional covers Quit being pressed before any fetch has handed over its
        // token source.
        _fetchCancellationTokenSource?.Cancel();
        Logger.I($"LicenseKeyPopup: quit");
        _licenseKey = null;
        CloseAsync();
    }
}
