/*
 * Code-behind for a settings panel with ruler unit buttons, grid switches, a grid size entry with
 * five quick-size buttons, a language picker, license key display and deactivation, and an
 * auto-update switch. Values are read from and written to the shared
 * SettingService.Instance.Settings object. Every grid change ends in SaveGridSettings, which
 * copies all three switch states and the parsed size into the settings, saves them and then
 * notifies the grid callback. Choosing a different ruler unit invokes the ruler callback and then
 * the close callback. A messenger registration relabels the panel whenever a language change
 * message arrives.
 */
using JalveDex.Views;
using JalveDex.Services;
using JalveDex.Models;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace JalveDex.Views.Popups;

public partial class SettingPopup : ContentView
{
    /// <summary>
    /// This holds the currently shown unit; SelectUnit compares against it so that repeated clicks
    /// on the active unit do nothing.
    /// </summary>
    RulerUnit _currentUnit;
    Action<RulerUnit>? _onRulerUnitChanged;
    Action? _onGridSettingsChanged;
    Action? _onClose;

    public List<PickerOption<string, Language>> LanguagePickerOptions { get; private set; }

    /// <summary>
    /// The parameterless form starts in inches and passes no callbacks, so unit and grid changes
    /// are then only stored, not reported.
    /// </summary>
    public SettingPopup() : this(RulerUnit.Inch, null) { }

    public SettingPopup(RulerUnit currentUnit, Action<RulerUnit>? onRulerUnitChanged, Action? onGridSettingsChanged = null, Action? onClose = null)
    {
        // InitializeComponent must come first because every following call touches named XAML
        // controls.
        InitializeComponent();
        RefreshQuickButtons();
        LoadContent();
        InitializeLanguagePicker();
        // Subscribe to language changes to update UI
        try
        {
            // WeakReferenceMessenger throws when a recipient registers twice for the same message
            // type, so any earlier registration is removed first. Failures from either call are
            // swallowed by the empty catch.
            WeakReferenceMessenger.Default.Unregister<ValueChangedMessage<Language>>(this);
            WeakReferenceMessenger.Default.Register<SettingPopup, ValueChangedMessage<Language>>(this, (recipient, message) =>
            {
                // The handler uses the recipient argument rather than this, so the lambda does not
                // capture the popup itself.
                recipient.MainThread(() => recipient.UpdateSettingsUI());
            });
        }
        catch { }
        RefreshGridSizeEntry();
        // Highlighting uses the parameter, so it is correct even though _currentUnit is assigned
        // only on the next line.
        UpdateButtonSelection(currentUnit);
        _currentUnit = currentUnit;
        _onRulerUnitChanged = onRulerUnitChanged;
        _onGridSettingsChanged = onGridSettingsChanged;
        _onClose = onClose;
        btnMetric.Clicked += OnMetricButtonClicked;
        btnEnglish.Clicked += OnEnglishButtonClicked;

        // Wire up grid controls
        _showGridSwitch.Toggled += OnGridSettingChanged;
        _snapToGridSwitch.Toggled += OnGridSettingChanged;
        _snapToSnaplinesSwitch.Toggled += OnGridSettingChanged;
        _gridSizeEntry.Unfocused += OnGridSizeChanged;
        // Pressing Enter routes into the same handler as losing focus; the synthesized
        // FocusEventArgs is not read by it.
        _gridSizeEntry.Completed += (s, e) => OnGridSizeChanged(s, new FocusEventArgs(_gridSizeEntry, true));

        // Wire up quick grid size buttons
        btnQuick1.Clicked += OnQuickGridSize_0_05_Clicked;
        btnQuick2.Clicked += OnQuickGridSize_0_1_Clicked;
        btnQuick3.Clicked += OnQuickGridSize_0_125_Clicked;
        btnQuick4.Clicked += OnQuickGridSize_0_25_Clicked;
        btnQuick5.Clicked += OnQuickGridSize_0_5_Clicked;
    }

    private async void LoadContent()
    {
        var s = SettingService.Instance.Settings;
        // The null-forgiving operator assumes LicensingService.Instance has been created before
        // this popup.
        var licInfo = LicensingService.Instance!.GetCurrentLicenseInfo();

        _showGridSwitch.IsToggled = s.ShowGrid;
        _snapToGridSwitch.IsToggled = s.SnapToGrid;
        _snapToSnaplinesSwitch.IsToggled = s.SnapToSnaplines;
        // "0.###" shows at most three decimals and drops trailing zeros. For example, 0.125 shows
        // as "0.125", 0.5 as "0.5" and 1.0 as "1".
        _gridSizeEntry.Text = SettingService.Instance.GetGridSizeInDisplayUnits().ToString("0.###");
        btnDeactivate.IsEnabled = SettingService.Instance.Settings.IsLicenseOnline;

        // Interpolating the double literal 1.0 with default formatting produces "Ver: 1".
        lblVersion.Text = $"Ver: {1.0}";
        lblLicenseKeyValue.Text = licInfo.LicenseKey;
        lblLicenseKeyValue.TextColor = Color.FromArgb("#666666");
        await this.MainThread();
    }

    void OnEnglishButtonClicked(object sender, EventArgs e) => SelectUnit(RulerUnit.Inch);
    void OnMetricButtonClicked(object sender, EventArgs e) => SelectUnit(RulerUnit.Centimeter);

    void SelectUnit(RulerUnit unit)
    {
        // Nothing happens when the unit is unchanged. On a real change the ruler callback runs
        // first and the close callback second, so the panel closes after each switch.
        if (_currentUnit == unit) return;
        _currentUnit = unit;
        UpdateButtonSelection(unit);
        RefreshGridSizeEntry();
        _onRulerUnitChanged?.Invoke(unit);
        _onClose?.Invoke();
    }

    void RefreshQuickButtons()
    {
        Units u = SettingService.Instance.DefaultUnits;
        // The first quick button shows half of StandardSizes[0] and the rest show entries 0 to 3.
        // StandardSizes therefore needs at least four entries, or indexing throws.
        btnQuick1.Text = UnitConverter.MWSizeToDisplay(SnapLinesService.Instance.StandardSizes[0] / 2, u);
        btnQuick2.Text = UnitConverter.MWSizeToDisplay(SnapLinesService.Instance.StandardSizes[0], u);
        btnQuick3.Text = UnitConverter.MWSizeToDisplay(SnapLinesService.Instance.StandardSizes[1], u);
        btnQuick4.Text = UnitConverter.MWSizeToDisplay(SnapLinesService.Instance.StandardSizes[2], u);
        btnQuick5.Text = UnitConverter.MWSizeToDisplay(SnapLinesService.Instance.StandardSizes[3], u);
    }

    void RefreshGridSizeEntry()
    {
        _gridSizeEntry.Text = SettingService.Instance.GetGridSizeInDisplayUnits().ToString("0.###");
    }


    void UpdateButtonSelection(RulerUnit unit)
    {
        // The active unit's button is green and the other is blue.
        btnMetric.BackgroundColor = unit == RulerUnit.Centimeter ? Color.FromArgb("#4CAF50") : Color.FromArgb("#2196F3");
        btnEnglish.BackgroundColor = unit == RulerUnit.Inch ? Color.FromArgb("#4CAF50") : Color.FromArgb("#2196F3");
    }

    void OnGridSettingChanged(object sender, ToggledEventArgs e)
    {
        SaveGridSettings();
    }

    void OnGridSizeChanged(object sender, FocusEventArgs e)
    {
        // The parse uses the current culture. Only a positive converted size is stored here, and
        // SaveGridSettings then runs whether or not parsing succeeded.
        if (double.TryParse(_gridSizeEntry.Text, out double displaySize))
        {
            double mwSize = UnitConverter.DisplayToMw(displaySize, SettingService.Instance.DefaultUnits);
            if (mwSize > 0)
            {
                SettingService.Instance.Settings.GridSizeInMaxWidth = mwSize;
            }
        }
        SaveGridSettings();
    }

    void OnQuickGridSize_0_05_Clicked(object sender, EventArgs e)
    {
        // Each quick handler stores the size, reads it back in display units for the entry, and
        // then saves. Because SaveGridSettings parses the entry again, the stored size ends up as
        // the value recovered from the three-decimal text.
        double mwSize = SnapLinesService.Instance.StandardSizes[0] / 2;
        SettingService.Instance.Settings.GridSizeInMaxWidth = mwSize;
        double displaySize = SettingService.Instance.GetGridSizeInDisplayUnits();
        _gridSizeEntry.Text = displaySize.ToString("0.###");
        SaveGridSettings();
    }

    void OnQuickGridSize_0_1_Clicked(object sender, EventArgs e)
    {
        double mwSize = SnapLinesService.Instance.StandardSizes[0];
        SettingService.Instance.Settings.GridSizeInMaxWidth = mwSize;
        double displaySize = SettingService.Instance.GetGridSizeInDisplayUnits();
        _gridSizeEntry.Text = displaySize.ToString("0.###");
        SaveGridSettings();
    }

    void OnQuickGridSize_0_125_Clicked(object sender, EventArgs e)
    {
        double mwSize = SnapLinesService.Instance.StandardSizes[1];
        SettingService.Instance.Settings.GridSizeInMaxWidth = mwSize;
        double displaySize = SettingService.Instance.GetGridSizeInDisplayUnits();
        _gridSizeEntry.Text = displaySize.ToString("0.###");
        SaveGridSettings();
    }

    void OnQuickGridSize_0_25_Clicked(object sender, EventArgs e)
    {
        double mwSize = SnapLinesService.Instance.StandardSizes[2];
        SettingService.Instance.Settings.GridSizeInMaxWidth = mwSize;
        double displaySize = SettingService.Instance.GetGridSizeInDisplayUnits();
        _gridSizeEntry.Text = displaySize.ToString("0.###");
        SaveGridSettings();
    }

    void OnQuickGridSize_0_5_Clicked(object sender, EventArgs e)
    {
        double mwSize = SnapLinesService.Instance.StandardSizes[3];
        SettingService.Instance.Settings.GridSizeInMaxWidth = mwSize;
        double displaySize = SettingService.Instance.GetGridSizeInDisplayUnits();
        _gridSizeEntry.Text = displaySize.ToString("0.###");
        SaveGridSettings();
    }

    void SaveGridSettings()
    {
        // All switch states are copied on every save, whichever control changed. The grid callback
        // fires only after SaveSettings, so listeners see persisted values.
        AppSettings settings = SettingService.Instance.Settings;
        settings.ShowGrid = _showGridSwitch.IsToggled;
        settings.SnapToGrid = _snapToGridSwitch.IsToggled;
        settings.SnapToSnaplines = _snapToSnaplinesSwitch.IsToggled;
        // When the entry does not parse, the stored size stays as it was, and the switches and
        // save still apply.
        if (double.TryParse(_gridSizeEntry.Text, out double displaySize))
        {
            settings.GridSizeInMaxWidth = UnitConverter.DisplayToMw(displaySize, SettingService.Instance.DefaultUnits);
        }
        SettingService.Instance.SaveSettings();
        _onGridSettingsChanged?.Invoke();
    }

    void OnCloseButtonClicked(object sender, EventArgs e)
    {
        _onClose?.Invoke();
    }

    /// <summary>
    /// Exceptions are caught here because an exception escaping an async void method would go to
    /// the synchronization context instead of to a caller.
    /// </summary>
    async void OnAutoUpdateToggled(object sender, ToggledEventArgs e)
    {
        try
        {
            await UpdateCheckService.Instance.SetAutoUpdateEnabled(e.Value);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error toggling auto update: {ex.Message}");
        }
    }

    void InitializeLanguagePicker()
    {
        // The list has Vietnamese at index 0 and English at index 1. Any current language other
        // than Vietnamese selects English.
        LanguagePickerOptions = new List<PickerOption<string, Language>>
        {
            new PickerOption<string, Language> { Key = "Vietnamese", Value = Language.Vietnamese },
            new PickerOption<string, Language> { Key = "English", Value = Language.English }
        };
        
        // Set ItemsSource
        languagePicker.ItemsSource = LanguagePickerOptions;

        // Set initial selected value
        Language current = LanguageService.Instance.Language;
        if (current == Language.Vietnamese)
        {
            languagePicker.SelectedIndex = 0;
            languagePicker.SelectedItem = LanguagePickerOptions[0];
        }
        else
        {
            languagePicker.SelectedIndex = 1;
            languagePicker.SelectedItem = LanguagePickerOptions[1];
        }
    }

    void UpdateSettingsUI()
    {
        // Each label takes its localized text, and falls back to the Vietnamese literal when
        // GetText returns null.
        lblSettingsTitle.Text = LanguageService.Instance.GetText("settingTitle") ?? "Chỉnh sửa";
        lblRulerHeader.Text = LanguageService.Instance.GetText("settingRuler") ?? "Thước kẻ";
        lblRulerDesc.Text = LanguageService.Instance.GetText("settingRulerDesc") ?? "Đơn vị của số hiển thị trên thước kẻ";
        lblGridHeader.Text = LanguageService.Instance.GetText("settingGrid") ?? "Lưới";
        lblShowGrid.Text = LanguageService.Instance.GetText("settingShowGrid") ?? "Hiển thị";
        lblSnapToGrid.Text = LanguageService.Instance.GetText("settingSnap") ?? "Hút vào";
        lblSnapToGridDesc.Text = LanguageService.Instance.GetText("settingSnapDesc") ?? "Hút vào đường lưới khi di chuyển vật thể";
        lblSnapToSnaplines.Text = LanguageService.Instance.GetText("settingSnapLine") ?? "Hút vào đường hướng dẫn";
        lblSnapToSnaplinesDesc.Text = LanguageService.Instance.GetText("settingSnapLineDesc") ?? "Hút vào đường hướng dẫn khi di chuyển vật thể";
        lblGridSize.Text = LanguageService.Instance.GetText("settingGridSize") ?? "Kích thước lưới";
        lblQuick.Text = LanguageService.Instance.GetText("settingQuick") ?? "Nhanh";
        // The license key is read again from the licensing service, so a change since the panel
        // opened is shown.
        lblLicenseKeyValue.Text = LicensingService.Instance!.GetCurrentLicenseInfo().LicenseKey;
        lblLicenseKeyValue.TextColor = Color.FromArgb("#666666");
        lblDeactivateLicense.Text = LanguageService.Instance.GetText("settingDeactiveKey") ?? "Hủy sử dụng General License key";
        lblAutoUpdate.Text = LanguageService.Instance.GetText("settingAutoUpdate") ?? "Tự động cập nhật";
        btnDeactivate.Text = LanguageService.Instance.GetText("btnDeactive") ?? "Hủy sử dụng key";
    }

    /// <summary>
    /// The button stays disabled while beginAction reports true. On success, LoadContent runs
    /// again, which recomputes the button's enabled state from IsLicenseOnline and refreshes the
    /// key label.
    /// </summary>
    async void BtnDeactivateClicked(object? sender, EventArgs e)
    {
        await LicensingService.Instance!.ExecuteDeactivateLicenseCommand(
            beginAction: (value) => btnDeactivate.IsEnabled = !value,
            successAction: async () => LoadContent());
    }
}
