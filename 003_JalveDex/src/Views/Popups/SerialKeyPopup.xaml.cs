/*
 * A popup that activates the product license from a serial number and switches between an entry, a
 * loading, a success and a failure layout. The constructor resolves LicenseService from the app
 * service provider, builds the controls, sets their captions and refills the entry from the stored
 * preference. Enter calls ActivateBySerialKey and saves the typed key under
 * "pref_product_serial_number" whatever the outcome. Retry reads that saved key back to restore
 * the entry layout, and OK closes the popup after success.
 */
using JalveDex.Core;
using JalveDex.Services;
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views.Popups;
public partial class SerialKeyPopup : Popup
{
    private LicenseService _licenseService;
    public SerialKeyPopup()
    {
        _licenseService = (LicenseService)MauiProgram.Services.GetService(typeof(LicenseService));
        InitializeComponent();
        // Both loaders touch named controls, so they must run after InitializeComponent has
        // created them.
        LoadContent();
        LoadStoredSerialKey();
    }

    private void LoadContent()
    {
        lblMessageTitle.Text = "JalveDex";
        lblMessage.Text = "Please enter the serial number on your Lanrevia printer to activate JalveDex.";
        btnEnter.Text = "Activate";
        btnQuit.Text = "Quit";
        btnOk.Text = LanguageResourceManager.LBL_OK;
        btnRetry.Text = "Retry";
    }

    private void LoadStoredSerialKey()
    {
        // An empty default means a first run leaves the entry blank and Enter in its XAML-defined
        // state.
        var serialKey = Preferences.Default.Get<string>("pref_product_serial_number", string.Empty);
        if (!string.IsNullOrWhiteSpace(serialKey))
        {
            entrySerialNumber.Text = serialKey;
            btnEnter.IsEnabled = true;
            btnEnter.Opacity = 1;
        }
    }

    /// <summary>
    /// Whitespace-only text counts as empty, so "  " disables Enter and dims it to 0.5 opacity.
    /// </summary>
    private void EntrySerialNumber_TextChanged(object sender, TextChangedEventArgs e)
    {
        bool isEmpty = string.IsNullOrWhiteSpace(e.NewTextValue);
        btnEnter.IsEnabled = !isEmpty;
        btnEnter.Opacity = isEmpty ? 0.5 : 1;
    }

    private void BtnQuit_Clicked(object sender, EventArgs e)
    {
        Application.Current.Quit();
    }

    private void BtnOK_Clicked(object sender, EventArgs e)
    {
        CloseAsync();
    }

    /// <summary>
    /// The button row is hidden while the await runs, so Enter can't be pressed again
    /// mid-activation; the early return covers a click on blank text.
    /// </summary>
    private async void BtnEnter_Clicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(entrySerialNumber.Text))
            return;

        btnQuit.Text = "Quit";
        entrySerialNumber.IsEnabled = false;
        stackLayoutLoader.IsVisible = true;
        stackLayoutButtons.IsVisible = false;
        var result = await _licenseService.ActivateBySerialKey(entrySerialNumber.Text);
        stackLayoutLoader.IsVisible = false;
        stackLayoutButtons.IsVisible = true;

        if (result.Success)
        {
            // The failure path sets FormattedText, which a Label shows in place of Text, so it is
            // cleared for the success message to appear.
            lblMessage.FormattedText = null;
            lblMessage.Text = "License activated successfully.";
            Preferences.Default.Set("pref_product_serial_number", entrySerialNumber.Text);
            btnEnter.IsVisible = false;
            entrySerialNumber.IsVisible = false;
            btnQuit.IsVisible = false;
            btnOk.IsVisible = true;

            LanreviaLogHandler.LogHandler.LogInfo("License activated");
        }
        else
        {
            // The key is saved on failure too, so BtnRetry_Clicked can put the same text back into
            // the entry.
            Preferences.Default.Set("pref_product_serial_number", entrySerialNumber.Text);
            entrySerialNumber.IsEnabled = true;            
            SetErrorMessageWithLink(result.Message);
            btnEnter.IsVisible = false;
            entrySerialNumber.IsVisible = false;
            // On failure the quit button becomes Cancel but still runs BtnQuit_Clicked and quits
            // the app.
            btnQuit.Text = LanguageResourceManager.LBL_CANCEL;
            btnQuit.IsVisible = true;            
            btnRetry.IsVisible = true;
        }
    }

    /// <summary>
    /// Builds the error text from three spans, the service message, a retry hint and an underlined
    /// span whose tap opens the support page in the system browser.
    /// </summary>
    private void SetErrorMessageWithLink(string errorMessage)
    {
        var formattedText = new FormattedString();
        formattedText.Spans.Add(new Span
        {
            Text = errorMessage + " ",
            TextColor = Colors.Black
        });

        formattedText.Spans.Add(new Span
        {
            Text = "Please click \"Retry\" or contact Lanrevia Support for help activating your software: ",
            TextColor = Colors.Black
        });

        var link = new Span
        {
            Text = "Support - LANREVIA Technology",
            TextColor = Colors.Blue,
            TextDecorations = TextDecorations.Underline
        };

        link.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                await Launcher.OpenAsync("https://vendor-support.example/support/");
            })
        });

        formattedText.Spans.Add(link);

        lblMessage.FormattedText = formattedText;
    }

    /// <summary>
    /// Restores the entry layout the popup starts with, refilled with the last saved key and with
    /// Enter enabled without waiting for a text change.
    /// </summary>
    private void BtnRetry_Clicked(object sender, EventArgs e)
    {
        var serialKey = Preferences.Default.Get<string>("pref_product_serial_number", string.Empty);

        entrySerialNumber.IsEnabled = true;
        entrySerialNumber.IsVisible = true;
        entrySerialNumber.Text = serialKey;

        lblMessage.FormattedText = null;
        lblMessage.Text = "Please enter the serial number on your Lanrevia printer to activate JalveDex.";
        btnEnter.IsVisible = true;
        btnEnter.IsEnabled = true;
        btnQuit.Text = "Quit";
        btnQuit.IsVisible = true;
        btnRetry.IsVisible = false;
    }
}
