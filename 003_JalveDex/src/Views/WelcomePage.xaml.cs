/*
 * Runs the start screen: it fills in localized text, then queues a start-up sequence that checks
 * product registration and license activation, loads app data and optionally checks for updates.
 * Each time the page appears it reloads recent files and uploads analytics. The new-label,
 * open-file and recent-file handlers all prepare the shared main view model first and then call
 * NavigateToMainPage. That method removes any earlier main page from the stack, pushes a fresh one
 * and refreshes its canvas and rulers.
 */
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using JalveDex.Core;
using JalveDex.Views.Popups;
using BriveRen.Client.Models;
using LanreviaLogHandler;
using CommunityToolkit.Maui.Extensions;
using System.Linq;
using System.Threading.Tasks;

namespace JalveDex.Views;

public partial class WelcomePage : ContentPage
{
    private readonly WelcomeViewModel _viewModel;
    private readonly ZohoAnalyticsService _zohoAnalyticsService;
    private readonly SettingService _settingService;
    private readonly IPrintService _printService;
    private readonly LicenseService _licenseService;

    /// <summary>
    /// This constructor neither sets the label texts nor schedules the start-up sequence, and the
    /// services resolved with the null-forgiving operator stay null if they are not registered.
    /// </summary>
    public WelcomePage()
    {
        InitializeComponent();
        _viewModel = MauiProgram.Services?.GetService<WelcomeViewModel>()
                   ?? throw new InvalidOperationException("WelcomeViewModel not registered");
        BindingContext = _viewModel;
        _zohoAnalyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>()!;
        _settingService = MauiProgram.Services?.GetService<SettingService>()!;
        _printService = MauiProgram.Services?.GetService<PrintService>()!;
        _licenseService = MauiProgram.Services?.GetService<LicenseService>()!;
    }
    /// <summary>
    /// Dispatching TaskInitialization queues it behind construction, so start-up work runs after
    /// the page exists rather than inside the constructor.
    /// </summary>
    public WelcomePage(WelcomeViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
        LoadContent();

        _zohoAnalyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>()!;
        _settingService = MauiProgram.Services?.GetService<SettingService>()!;
        _printService = MauiProgram.Services?.GetService<IPrintService>()!;
        _licenseService = MauiProgram.Services?.GetService<LicenseService>()!;

        Application.Current.Dispatcher.Dispatch(TaskInitialization);
    }

    private void LoadContent()
    {
        lblTitle.Text = "JalveDex";
        lblMessage.Text = LanguageResourceManager.MSG_WELCOME_PAGE;
        lblNewLabel.Text = LanguageResourceManager.LBL_NEW_LABEL;
        lblOpenExisting.Text = LanguageResourceManager.LBL_OPEN_EXISTING;
        lblRecentFiles.Text = LanguageResourceManager.LBL_RECENT_FILES;

        // The command reads the picker's current SelectedItem and not its own parameter. Any item
        // other than the main design entry does nothing.
        ScreenNavigationPicker.ItemTappedCommand = new Command(async param =>
        {
            var selected = ScreenNavigationPicker.SelectedItem as string;
            if (selected != null)
            {
                await HandleScreenNavigation(selected);
            }
        });
    }

    /// <summary>
    /// Steps run strictly in order: registration, activation, a fixed two-second pause, app data,
    /// then an update check only when auto-update is enabled. Being async void, any exception not
    /// caught inside these calls is not observed by a caller.
    /// </summary>
    private async void TaskInitialization()
    {
        await CheckRegistration();
        await CheckActivation();

        await Task.Delay(TimeSpan.FromSeconds(2));

        await AppManager.GetAppData();
        if (_settingService.AutoUpdateStatus)
        {
            await AppManager.CheckAppUpdate();
        }
    }

    private async Task CheckRegistration()
    {
        // A stored true flag skips registration completely. Otherwise registration is attempted on
        // every start-up, followed by a half-second pause.
        var isProductRegistered = Preferences.Get("pref_is_product_registered", false);
        if (isProductRegistered)
            return;

        var productService = new ProductService();
        await productService.RegisterProduct();
        await Task.Delay(TimeSpan.FromSeconds(0.5));
    }

    private async Task CheckActivation()
    {
        try
        {
            // A valid local license ends the check at once, with no online activation and no
            // popup.
            var currentLicInfo = await _licenseService.GetLocalLicense();
            if (currentLicInfo != null && currentLicInfo.IsValid)
            {
                LogHandler.LogInfo("License is valid");
                return;
            }

            // The stored serial defaults to an empty string when none has been saved, and it is
            // still passed to activation.
            var serialkey = Preferences.Default.Get("pref_product_serial_number", string.Empty);
            var result = await _licenseService.ActivateBySerialKey(serialkey);
            if (result.Success)
                return;

            var serialKeyPopup = new SerialKeyPopup();
            // The popup is shown on the first window that has a page. If none exists, the failed
            // activation ends silently without a prompt.
            var window = Application.Current?.Windows.FirstOrDefault(w => w.Page != null);
            if (window?.Page != null)
            {
                await window.Page.ShowPopupAsync<object>(serialKeyPopup, new PopupOptions
                {
                    Shape = null
                });
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();
            // Recent files load before the picker is reset, so the list is refreshed on every
            // return to this page. Setting "Welcome Screen" keeps the picker showing this page
            // after coming back from the main page.
            await _viewModel.LoadRecentFilesAsync();

            ScreenNavigationPicker.SelectedItem = "Welcome Screen";
            await _zohoAnalyticsService.UploadAnalyticsAsync();
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    private async Task HandleScreenNavigation(string selected)
    {
        if (selected == "Main Design Interface")
        {
            await NavigateToMainPage();
        }
    }

    /// <summary>
    /// NewLabelCommand runs on the shared main view model before navigating, so the main page opens
    /// on a blank label. The usage counter is bumped only if the analytics service resolves.
    /// </summary>
    private async void OnNewLabelTapped(object sender, TappedEventArgs e)
    {
        try
        {
            var mainVm = MauiProgram.Services?.GetService<MainViewModel>();
            mainVm?.NewLabelCommand.Execute(null);

            var analyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
            analyticsService?.IncrementUsageStats(UsageStatsType.LabelCreated);
            await NavigateToMainPage();
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    private async void OnFromTemplateTapped(object sender, TappedEventArgs e)
    {
        var templateSelectionPage = new TemplateSelectionPage();
        NavigationPage.SetHasNavigationBar(templateSelectionPage, false);
        await Navigation.PushAsync(templateSelectionPage);
    }

    /// <summary>
    /// WinUI expects extensions with a leading dot while the macOS and Mac Catalyst entries list
    /// them without one. A cancelled picker returns null and nothing happens.
    /// </summary>
    private async void OnOpenExistingTapped(object sender, TappedEventArgs e)
    {
        var pickOptions = new PickOptions
        {
            PickerTitle = "Open Label File",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".lbl", ".albl", ".json" } },
                { DevicePlatform.macOS, new[] { "lbl", "albl", "json" } },
                { DevicePlatform.MacCatalyst, new[] { "lbl", "albl", "json" } }
            })
        };

        var fileResult = await FilePicker.PickAsync(pickOptions);
        if (fileResult != null)
        {
            var mainViewModel = MauiProgram.Services?.GetService<MainViewModel>();
            if (mainViewModel != null)
            {
                // Clearing the selection first keeps an object from the previous label from
                // staying selected while the new one opens.
                mainViewModel.SelectedObject = null;

                var success = await mainViewModel.OpenLabelByPathAsync(fileResult.FullPath);
                if (success)
                {
                    await NavigateToMainPage();
                }
                else
                {
                    await DisplayAlert("Error", "Failed to open the label file.", "OK");
                }
            }
        }
    }

    private async void OnRecentFileSelected(object sender, SelectionChangedEventArgs e)
    {
        // Resetting SelectedItem to null lets the same recent file trigger SelectionChanged again
        // on a later tap.
        if (e.CurrentSelection.FirstOrDefault() is RecentFile selectedFile)
        {
            ((CollectionView)sender).SelectedItem = null;

            // A missing file is reported by name and path, and the method returns before any view
            // model is touched.
            if (!File.Exists(selectedFile.FilePath))
            {
                await DisplayAlert("File Not Found",
                    $"The file '{selectedFile.Name}' could not be found at:\n{selectedFile.FilePath}",
                    "OK");
                return;
            }

            var mainViewModel = MauiProgram.Services?.GetService<MainViewModel>();
            if (mainViewModel != null)
            {
                mainViewModel.SelectedObject = null;

                var success = await mainViewModel.OpenLabelByPathAsync(selectedFile.FilePath);
                if (success)
                {
                    await NavigateToMainPage();
                }
                else
                {
                    await DisplayAlert("Error", "Failed to open the label file.", "OK");
                }
            }
        }
    }

    private async Task NavigateToMainPage()
    {
        try
        {
            // Any earlier MainPage instances are removed so that pushing the resolved page never
            // leaves the same page on the stack twice.
            var pagesToRemove = Navigation.NavigationStack.Where(p => p is MainPage).ToList();
            foreach (var page in pagesToRemove)
            {
                Navigation.RemovePage(page);
            }

            var mainPage = MauiProgram.Services?.GetService<MainPage>();
            if (mainPage != null)
            {
                NavigationPage.SetHasNavigationBar(mainPage, false);
                await Navigation.PushAsync(mainPage, true);

                // The 100 ms wait gives the pushed page time to lay out before the canvas and
                // rulers are redrawn on the main thread. Errors there are only logged.
                await Task.Delay(100);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        mainPage.RefreshCanvas();
                        mainPage.UpdateRulers();
                    }
                    catch (Exception ex)
                    {
                        LogHandler.LogError(ex);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Any failure in removing pages or pushing is shown to the user with its message and
            // also logged.
            await DisplayAlert("Navigation Error", $"Failed to navigate: {ex.Message}", "OK");
            LogHandler.LogError(ex);
        }
    }
}
