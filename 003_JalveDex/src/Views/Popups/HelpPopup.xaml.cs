/*
 * Builds the help popup's content and swaps between two panes inside it. LoadContent fills every
 * label and button from LanguageResourceManager strings and sets the data-privacy switch from
 * SettingService. SetupEventHandlers then wires the buttons and the switch. The licenses button
 * hides mainHelpContent, shows noticesContent and reads NOTICES.txt from the app package into
 * lblNoticeContent; OK swaps the panes back. Closing only invokes the caller's callback, so the
 * caller must remove the view. InitializeComponent has to run before LoadContent and
 * SetupEventHandlers, because both touch controls declared in XAML.
 */
using JalveDex.Core;
using JalveDex.Services;
using Microsoft.Extensions.DependencyInjection;
using LanreviaLogHandler;

namespace JalveDex.Views.Popups;

public partial class HelpPopup : ContentView
{
    private readonly Action? _onClose;
    private SettingService _settingService;

    public HelpPopup(Action? onClose = null)
    {
        InitializeComponent();
        _onClose = onClose;
        // SettingService must be registered in MauiProgram.Services: GetService returns null when
        // it is not, and LoadContent reads from the service straight away.
        _settingService = MauiProgram.Services.GetService<SettingService>();
        LoadContent();
        SetupEventHandlers();
    }

    private void LoadContent()
    {
        // Label Binding
        lblHelpTitle.Text = LanguageResourceManager.LBL_HELP;
        lblSupport.Text = LanguageResourceManager.LBL_SUPPORT;
        lblNotice.Text = LanguageResourceManager.LBL_NOTICE;
        btnSupportHome.Text = LanguageResourceManager.LBL_SUPPORT_HOME;
        btnViewLicenses.Text = LanguageResourceManager.LBL_VIEW_LICENSES;
        lblSupportMsg.Text = LanguageResourceManager.MSG_SUPPORT;
        lblNoticeMsg.Text = LanguageResourceManager.MSG_NOTICE;
        lblDataPrivacy.Text = LanguageResourceManager.LBL_DATA_PRIVACY;
        lblDataPrivacyMsg.Text = LanguageResourceManager.MSG_DATA_PRIVACY;
        // The switch gets its value before SetupEventHandlers subscribes Toggled, so this first
        // value is not written back to the setting.
        switchDataPrivacy.IsToggled = _settingService.DataPrivacyStatus;

        //Notices popup
        lblNoticesTitle.Text = LanguageResourceManager.LBL_NOTICE;
        btnNoticesOK.Text = LanguageResourceManager.LBL_OK;
    }

    private void SetupEventHandlers()
    {
        // Add event handlers
        if (closeXButton != null)
        {
            closeXButton.Clicked += OnCloseClicked;
        }
        btnSupportHome.Clicked += OnSupportHomeClicked;
        btnViewLicenses.Clicked += OnViewLicensesClicked;
        switchDataPrivacy.Toggled += OnDataPrivacyToggled;
        btnNoticesOK.Clicked += OnNoticesOKClicked;
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        _onClose?.Invoke();
    }

    private async void OnSupportHomeClicked(object sender, EventArgs e)
    {
        try
        {
            // The address is fixed here and does not depend on any setting.
            await Launcher.OpenAsync("https://vendor.example/support/");
        }
        catch (Exception ex)
        {
           LogHandler.LogError(ex);
        }
    }

    private async void OnViewLicensesClicked(object sender, EventArgs e)
    {
        try
        {
            // The panes swap before the file is read, so the notices pane appears at once and its
            // text fills in when the read completes.
            mainHelpContent.IsVisible = false;
            noticesContent.IsVisible = true;
            await LoadNoticeFile();
        }
        catch(Exception ex){
            LogHandler.LogError(ex);
        }
    }

    private void OnNoticesOKClicked(object sender, EventArgs e)
    {
        noticesContent.IsVisible = false;
        mainHelpContent.IsVisible = true;
    }

    private void OnDataPrivacyToggled(object sender, ToggledEventArgs e)
    {
        // This reads the switch itself rather than e.Value; inside the Toggled handler both hold
        // the new state.
        _settingService.DataPrivacyStatus = switchDataPrivacy.IsToggled;
    }

    private async Task LoadNoticeFile()
    {
        try
        {
            //Read notice text
            using var stream = await FileSystem.OpenAppPackageFileAsync("NOTICES.txt");
            using var reader = new StreamReader(stream);
            var noticeText = await reader.ReadToEndAsync();
            LogHandler.LogInfo("Text  "+ noticeText);
            // If the read fails, the error is only logged and the label keeps whatever text it
            // had; the notices pane stays visible.
            lblNoticeContent.Text = noticeText;
        }
        catch (Exception ex)
        {
           LogHandler.LogError(ex);
        }
    }
}
