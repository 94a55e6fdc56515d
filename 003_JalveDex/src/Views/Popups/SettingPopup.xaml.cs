/*
 * Code-behind for a settings panel where the grid size is kept in inches in GridSettingsService
 * but shown in inches or millimetres, depending on the selected ruler unit (the Centimeters value
 * selects millimetre display). Every grid edit funnels into SaveGridSettings, which converts the
 * entry back to inches, clamps it, rewrites the entry and pushes all grid values to the service
 * before notifying the board. Quick-size buttons are fixed inch values rendered in the current
 * unit. Choosing a new language asks for confirmation and restarts the process. Confirming license
 * deactivation quits the app. The panel subscribes to ActionSingleton.UpdateSettingsUIAction on
 * construction and unsubscribes only in the close handler.
 */
using JalveDex.Core;
using JalveDex.Models;
using JalveDex.Services;
using BriveRen.Client.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using System;

namespace JalveDex.Views.Popups
{
    public partial class SettingPopup : ContentView
    {
        /// <summary>
        /// This comes from the app's service provider; GetService returns null when the type is not
        /// registered.
        /// </summary>
        private readonly LicenseService _licenseService;
        private readonly Action<RulerUnit>? _onRulerUnitChanged;
        private readonly Action? _onGridSettingsChanged;
        /// <summary>
        /// The selected unit drives IsMetric, and with it every display conversion and label suffix
        /// below.
        /// </summary>
        private RulerUnit _selectedUnit;
        private SettingService _settingService;

        // "Quick" button sizes, always stored in inches.
        private static readonly double[] QuickSizesInches = { 0.05, 0.1, 0.125, 0.25, 0.5 };

        /// <summary>
        /// The conversion is 25.4 per inch, so the Centimeters unit shows millimetre values.
        /// </summary>
        private bool IsMetric => _selectedUnit == RulerUnit.Centimeters;
        private readonly Action? _onClose;

        // Convert an inch value into the currently displayed unit.
        private double InchesToDisplay(double inches) =>
            IsMetric ? Math.Round(inches * 25.4, 2) : inches;

        // Convert a displayed-unit value back to inches.
        private double DisplayToInches(double display) =>
            IsMetric ? display / 25.4 : display;

        /// <summary>
        /// The suffix is "mm" in metric mode and an inch mark (") otherwise.
        /// </summary>
        private string UnitSuffix => IsMetric ? "mm" : "\"";

        /// <summary>
        /// Each option pairs a localized display label with the Language value that is saved.
        /// </summary>
        public List<PickerOption<string, Language>> LanguagePickerOptions { get; private set; } = new()
        {
            new PickerOption<string, Language>{Key = LanguageResourceManager.LBL_ENGLISH, Value = Language.English},
            new PickerOption<string, Language>{Key = LanguageResourceManager.LBL_SPANISH, Value = Language.Spanish},
            new PickerOption<string, Language>{Key = LanguageResourceManager.LBL_ITALIAN, Value = Language.Italian},
            new PickerOption<string, Language>{Key = LanguageResourceManager.LBL_FRENCH, Value = Language.French},
            new PickerOption<string, Language>{Key = LanguageResourceManager.LBL_GERMAN, Value = Language.German},
        };

        /// <summary>
        /// Constructor used by XAML when instantiating the page
        /// This constructor is called by the XAML compiler and cannot have parameters
        /// </summary>
        public SettingPopup()
        {
            // This constructor starts in inches with no callbacks and does not call LoadContent,
            // so label texts and the language picker keep what the XAML gives them.
            InitializeComponent();
            _licenseService = MauiProgram.Services.GetService<LicenseService>();
            _settingService = MauiProgram.Services.GetService<SettingService>();
            _selectedUnit = RulerUnit.Inches;

            InitializeSettings();
            // The singleton keeps a reference to this handler until OnCloseButtonClicked removes
            // it.
            ActionSingleton.Instance.UpdateSettingsUIAction += UpdateSettingsUI;
        }

        /// <summary>
        /// Constructor for creating page instance with callback parameters
        /// Use this constructor when you need to pass callbacks for ruler unit changes
        /// </summary>
        /// <param name="currentUnit">Current ruler unit to display</param>
        /// <param name="onRulerUnitChanged">Callback invoked when ruler unit changes</param>
        /// <param name="onGridSettingsChanged">Callback invoked when grid settings change</param>
        /// <param name="onClose">Callback invoked when panel is closed</param>
        public SettingPopup(RulerUnit currentUnit, Action<RulerUnit> onRulerUnitChanged, Action? onGridSettingsChanged = null, Action? onClose = null)
        {
            InitializeComponent();
            _licenseService = MauiProgram.Services.GetService<LicenseService>();
            // The unit must be set before LoadContent and InitializeSettings, because the grid
            // size label, the entry and the quick buttons all read IsMetric.
            _selectedUnit = currentUnit;
            _onRulerUnitChanged = onRulerUnitChanged;
            _onGridSettingsChanged = onGridSettingsChanged;
            _onClose = onClose;
            // This must be assigned before LoadContent, which reads AutoUpdateStatus and Language
            // from it.
            _settingService = MauiProgram.Services.GetService<SettingService>();
            LoadContent();
            InitializeSettings();
            ActionSingleton.Instance.UpdateSettingsUIAction += UpdateSettingsUI;
        }

        /// <summary>
        /// The method returns true only when the locally stored license has a key that is not
        /// blank.
        /// </summary>
        private async Task<bool> IsLicenseKeyStored()
        {
            bool result = false;
            LicenseInfo licenseInfo = await _licenseService.GetLocalLicense();
            if (!string.IsNullOrWhiteSpace(licenseInfo.LicenseKey))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Switches, the entry and unit highlighting are set synchronously. The license key label
        /// is filled only after GetLocalLicense completes, and only when a key exists.
        /// </summary>
        private async void InitializeSettings()
        {
            // Load grid settings from GridSettingsService singleton
            var gridSettings = GridSettingsService.Instance.Settings;
            _showGridSwitch.IsToggled = gridSettings.ShowGrid;
            _snapToGridSwitch.IsToggled = gridSettings.SnapToGrid;
            _snapToSnaplinesSwitch.IsToggled = gridSettings.SnapToSnaplines;
            RefreshGridSizeEntry();
            RefreshQuickButtons();

            UpdateButtonSelection(_selectedUnit);

            LicenseInfo licenseInfo = await _licenseService.GetLocalLicense();

            if (!string.IsNullOrEmpty(licenseInfo.LicenseKey))
            {
                lblLicenseKeyValue.Text = licenseInfo.LicenseKey;
            }
        }

        private async void LoadContent()
        {
            lblSettingsTitle.Text = LanguageResourceManager.LBL_SETTINGS;
            lblRulerHeader.Text = LanguageResourceManager.LBL_RULER_UNITS;
            lblRulerDesc.Text = LanguageResourceManager.MSG_RULER_UNITS;
            btnEnglish.Text = LanguageResourceManager.LBL_UNIT_INCHES;
            btnMetric.Text = "Millimeters\n(mm)";
            lblGridHeader.Text = LanguageResourceManager.LBL_GRID_SNAPPING;
            lblShowGrid.Text = LanguageResourceManager.LBL_SHOW_GRID;
            lblGridSize.Text = "Grid Size " + GetGridSizeLabelText();
            lblQuick.Text = LanguageResourceManager.LBL_QUICK + ":";
            lblSnapToGrid.Text = LanguageResourceManager.LBL_SNAP_GRID;
            lblSnapToGridDesc.Text = LanguageResourceManager.MSG_SNAP_GRID;
            lblSnapToSnaplines.Text = LanguageResourceManager.LBL_SNAP_SNAPLINES;
            lblSnapToSnaplinesDesc.Text = LanguageResourceManager.MSG_SNAP_SNAPLINES;
            lblVersion.Text = LanguageResourceManager.LBL_VERSION_NUMBER + ": 1.0.0.10";
            lblLanguage.Text = LanguageResourceManager.LBL_LANGUAGE;
            InitializeLanguagePicker();
            lblAutoUpdate.Text = LanguageResourceManager.LBL_AUTO_UPDATE;
            switchAutoUpdate.IsToggled = _settingService.AutoUpdateStatus;
            // The deactivate section is shown only when a license key is stored locally.
            stackLayoutDeactiveLicense.IsVisible = await IsLicenseKeyStored();
            lblDeactivateLicense.Text = "License Key";
            btnDeactivate.Text = "Deactivate";
            btnClose.Text = LanguageResourceManager.LBL_DONE;
        }

        private string GetGridSizeLabelText()
        {
            return IsMetric ? "(Millimeters)" : "(Inches)";
        }

        private void OnEnglishButtonClicked(object sender, EventArgs e)
        {
            SelectUnit(RulerUnit.Inches);
        }

        private void OnMetricButtonClicked(object sender, EventArgs e)
        {
            SelectUnit(RulerUnit.Centimeters);
        }

        /// <summary>
        /// The field is updated first so that the refresh calls below convert with the new unit.
        /// Unlike a guarded handler, this runs even when the same unit is clicked again.
        /// </summary>
        private void SelectUnit(RulerUnit unit)
        {
            _selectedUnit = unit;
            UpdateButtonSelection(unit);
            LabelSize.UseMetric = (unit == RulerUnit.Centimeters);
            _onRulerUnitChanged?.Invoke(unit);
            RefreshGridSizeEntry();
            RefreshQuickButtons();
            lblGridSize.Text = "Grid Size " + GetGridSizeLabelText();
        }

        private void RefreshQuickButtons()
        {
            var quickButtons = new[]
            {
                btnQuick1, btnQuick2, btnQuick3, btnQuick4, btnQuick5
            };
            // Sizes are shown with up to four significant digits plus the suffix. For example,
            // 0.125 in shows as "0.125\"" in inch mode, and in metric mode 0.125 × 25.4 = 3.175
            // rounds to 3.18 and shows as "3.18mm". A whole display value such as 1 would show as
            // "1mm".
            for (int i = 0; i < quickButtons.Length; i++)
            {
                double display = InchesToDisplay(QuickSizesInches[i]);
                string label = display % 1 == 0
                    ? $"{display:F0}{UnitSuffix}"
                    : $"{display:G4}{UnitSuffix}";
                quickButtons[i].Text = label;
            }
        }

        private void RefreshGridSizeEntry()
        {
            var gridSettings = GridSettingsService.Instance.Settings;
            // In metric mode the value is rounded to two decimals before G4 formatting, so 0.1 in
            // shows as "2.54".
            double displayValue = InchesToDisplay(gridSettings.GridSizeInches);
            _gridSizeEntry.Text = displayValue.ToString("G4");
        }

        private void UpdateButtonSelection(RulerUnit unit)
        {
            // The selected unit's button is filled orange with white text, and the other is white
            // with grey text and border.
            btnEnglish.BackgroundColor = unit == RulerUnit.Inches ? Color.FromArgb("#D97D4E") : Colors.White;
            btnEnglish.TextColor = unit == RulerUnit.Inches ? Colors.White : Color.FromArgb("#333333");
            btnEnglish.BorderColor = unit == RulerUnit.Inches ? Color.FromArgb("#D97D4E") : Color.FromArgb("#DDDDDD");

            btnMetric.BackgroundColor = unit == RulerUnit.Centimeters ? Color.FromArgb("#D97D4E") : Colors.White;
            btnMetric.TextColor = unit == RulerUnit.Centimeters ? Colors.White : Color.FromArgb("#333333");
            btnMetric.BorderColor = unit == RulerUnit.Centimeters ? Color.FromArgb("#D97D4E") : Color.FromArgb("#DDDDDD");
        }

        // UI event handlers for grid settings
        private void OnGridSettingChanged(object sender, ToggledEventArgs e)
        {
            SaveGridSettings();
        }

        /// <summary>
        /// This runs when the entry loses focus; all validation and clamping happen in
        /// SaveGridSettings.
        /// </summary>
        private void OnGridSizeChanged(object sender, FocusEventArgs e)
        {
            SaveGridSettings();
        }

        // Quick button click handlers for predefined sizes
        private void OnQuickGridSize_0_05_Clicked(object sender, EventArgs e)
        {
            // The quick handlers write the display text and let SaveGridSettings convert it back.
            // In metric mode the rounding shifts the value slightly: "3.18" becomes 3.18 / 25.4 ≈
            // 0.12520 in, not 0.125.
            _gridSizeEntry.Text = InchesToDisplay(QuickSizesInches[0]).ToString("G4");
            SaveGridSettings();
        }

        private void OnQuickGridSize_0_1_Clicked(object sender, EventArgs e)
        {
            _gridSizeEntry.Text = InchesToDisplay(QuickSizesInches[1]).ToString("G4");
            SaveGridSettings();
        }

        private void OnQuickGridSize_0_125_Clicked(object sender, EventArgs e)
        {
            _gridSizeEntry.Text = InchesToDisplay(QuickSizesInches[2]).ToString("G4");
            SaveGridSettings();
        }

        private void OnQuickGridSize_0_25_Clicked(object sender, EventArgs e)
        {
            _gridSizeEntry.Text = InchesToDisplay(QuickSizesInches[3]).ToString("G4");
            SaveGridSettings();
        }

        private void OnQuickGridSize_0_5_Clicked(object sender, EventArgs e)
        {
            _gridSizeEntry.Text = InchesToDisplay(QuickSizesInches[4]).ToString("G4");
            SaveGridSettings();
        }

        private void SaveGridSettings()
        {
            // The entry is in the user's current display unit. Convert it back
            // to inches before storing, clamping to the 0.01–1 inch range.
            if (!double.TryParse(_gridSizeEntry.Text, out double displayValue))
                return;

            double gridSizeInches = DisplayToInches(displayValue);
            // The size is clamped to 0.01–1 inch. For example, a metric entry of 50 is 1.9685 in,
            // which is clamped to 1.0 and redisplayed as "25.4". An inch entry of 0.001 becomes
            // 0.01, which shows as "0.25" in metric mode after rounding.
            gridSizeInches = Math.Max(0.01, Math.Min(1.0, gridSizeInches));

            // Update the entry text to reflect any clamping, in the display unit
            _gridSizeEntry.Text = InchesToDisplay(gridSizeInches).ToString("G4");

            // The argument order is show grid, snap to grid, size in inches, then snap to
            // snaplines.
            GridSettingsService.Instance.UpdateSettings(
                _showGridSwitch.IsToggled,
                _snapToGridSwitch.IsToggled,
                gridSizeInches,
                _snapToSnaplinesSwitch.IsToggled);

            // Notify the board view to refresh immediately
            _onGridSettingsChanged?.Invoke();
        }

        private void OnCloseButtonClicked(object sender, EventArgs e)
        {
            // Unsubscribing here releases the singleton's hold on this panel. After this, license
            // changes no longer update it.
            ActionSingleton.Instance.UpdateSettingsUIAction -= UpdateSettingsUI;
            // Hide modal and trigger callback
            parentContainer.IsVisible = false;
            _onClose?.Invoke();
        }

        private void OnAutoUpdateToggled(object sender, ToggledEventArgs e)
        {
            // The switch state is read directly; it matches e.Value for this event.
            _settingService.AutoUpdateStatus = switchAutoUpdate.IsToggled;
        }

        private void InitializeLanguagePicker()
        {
            languagePicker.ItemsSource = LanguagePickerOptions;

            // If the saved language is not one of the five options, the picker falls back to the
            // first entry, English.
            var savedLanguage = _settingService.Language;
            var option = LanguagePickerOptions.FirstOrDefault(x => x.Value == savedLanguage);
            languagePicker.SelectedItem = option != null ? option : LanguagePickerOptions.FirstOrDefault();

            // The command ignores its parameter and reads SelectedItem, so the selection must
            // already reflect the tap when it runs.
            languagePicker.ItemTappedCommand = new Command(async (param) =>
            {
                if (languagePicker.SelectedItem is PickerOption<string, Language> tappedOption)
                {
                    await OnLanguageChanged(tappedOption);
                }
            });
        }

        private async Task OnLanguageChanged(PickerOption<string, Language> selectedOption)
        {
            // Picking the language that is already saved does nothing.
            if (_settingService.Language != selectedOption.Value)
            {
                bool confirmation = await Application.Current.MainPage
                                    .DisplayAlert(LanguageResourceManager.LBL_LANGUAGE,
                                    LanguageResourceManager.MSG_LANGUAGE_UPDATE, LanguageResourceManager.LBL_RESTART, LanguageResourceManager.LBL_CANCEL);
                if (confirmation)
                {
                    // After confirmation, the language is saved, a new instance of the same
                    // executable is started and the current process is killed. The save must come
                    // first so the new instance starts with the chosen language.
                    _settingService.Language = selectedOption.Value;
                    var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                    var exeName = currentProcess.MainModule.FileName;
                    System.Diagnostics.Process.Start(exeName);
                    currentProcess.Kill();
                }
                else
                {
                    // On cancel, the picker is set back to the saved language, or to the first
                    // option if that language is not listed.
                    var option = LanguagePickerOptions.FirstOrDefault(x => x.Value == _settingService.Language);
                    languagePicker.SelectedItem = option != null ? option : LanguagePickerOptions.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// This is raised through ActionSingleton, and only refreshes whether the deactivate
        /// section is visible.
        /// </summary>
        private async void UpdateSettingsUI()
        {
            stackLayoutDeactiveLicense.IsVisible = await IsLicenseKeyStored();
        }

        /// <summary>
        /// Deactivation runs only when a main page exists and the user confirms. On success, the
        /// stored serial preference is cleared, the section is hidden, the event is logged and the
        /// app quits. A failed deactivation leaves everything unchanged, and exceptions are only
        /// logged.
        /// </summary>
        private async void BtnDeactivateClicked(object sender, EventArgs e)
        {
            try
            {
                var currentPage = Microsoft.Maui.Controls.Application.Current?.MainPage;
                if (currentPage != null)
                {
                    bool answer = await currentPage.DisplayAlert("Deactivate", "Are you sure you would like to deregister your license? You will no longer be able to create labels if you proceed.", "OK", "Cancel");
                    if (answer)
                    {
                        bool isSuccess = await _licenseService.DeactivateLicense();
                        if (isSuccess)
                        {
                            Preferences.Default.Set("pref_product_serial_number", string.Empty);
                            stackLayoutDeactiveLicense.IsVisible = false;
                            LanreviaLogHandler.LogHandler.LogInfo("License deactivated");
                            Microsoft.Maui.Controls.Application.Current.Quit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
            }
        }
    }
}
