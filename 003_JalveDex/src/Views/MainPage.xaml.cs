/*
 * Code-behind for the main label-design page. The constructor localizes every caption, hides the
 * property panels and subscribes page methods to the shared ActionSingleton delegates. OnAppearing
 * initializes the view model, rebuilds the label-size picker, and wires the picker commands plus
 * the view-model and LabelSize.OnUnitChanged handlers; OnDisappearing and the Welcome Screen
 * navigation detach those two handlers again. Changes to the current label, zoom, unit or
 * committed size edits flow through these handlers into RefreshCanvas, UpdateRulers and
 * RefreshLabelSizePicker. Both unit paths keep _rulerUnit in step with the static
 * LabelSize.UseMetric flag.
 */
using JalveDex.Core;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using LanreviaLogHandler;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// True exactly when the ruler is in Centimeters mode, which is the mode both unit handlers
    /// pick for metric, so the metric ruler and millimeter values always go together.
    /// </summary>
    private bool UseMillimeters => _rulerUnit == RulerUnit.Centimeters;
    /// <summary>
    /// Replaced as a whole by the RestoreDataSourcesAsync callback, never merged, and refilled into
    /// the address picker through UpdateAddressListPicker.
    /// </summary>
    private List<AddressData> _importedAddresses = new List<AddressData>();
    private List<Microsoft.Maui.Controls.Shapes.Line> _activeSnaplines = new List<Microsoft.Maui.Controls.Shapes.Line>();

    public MainPage(
        MainViewModel viewModel,
        IBarcodeGeneratorService barcodeService,
        ILabelService labelService)
    {
        // Must run first, because it creates the XAML-named controls that LoadContent,
        // HideAllPropertyPanels and the handler setup use.
        InitializeComponent();
        _viewModel = viewModel;
        _barcodeService = barcodeService;
        _labelService = labelService;

        // Bindings are set before any panel is touched, so XAML bindings resolve against the
        // injected view model from the start.
        BindingContext = _viewModel;

        LoadContent();

        // Every panel starts hidden; UpdatePropertyPanelVisibility shows one later when
        // SelectedObject changes.
        HideAllPropertyPanels();

        SetupPropertyPanelHandlers();

        _importedAddresses = new List<AddressData>();
        ResetAddresses(false);

        // Any resize of the page redraws the canvas.
        SizeChanged += OnPageSizeChanged;

        // Unlike the view-model and unit handlers, these delegates are added once per page
        // instance, and OnDisappearing does not detach them. Code holding the singleton can
        // therefore call back into this page while it is off screen.
        ActionSingleton.Instance.UpdateSelectedAddressAction += UpdateSelectedAddress;
        ActionSingleton.Instance.MapSelectedAddressesToAddressDataAction += MapSelectedAddressesToAddressData;
        ActionSingleton.Instance.UpdatePickerListAction += UpdateAddressListPicker;
        ActionSingleton.Instance.DeleteLabelObjectAction += DeleteLabelObject;
        ActionSingleton.Instance.DeselectAllObjectsWhileUndoRedoAction += DeselectAllObjectsWhileUndoRedo;
        ActionSingleton.Instance.UpdatePrintCopiesEntryDisabilityAction += UpdatePrintCopiesEntryDisability;
    }

    /// <summary>
    /// Runs once from the constructor, so captions reflect the language active when the page is
    /// built. Some keys, such as LBL_WIDTH, LBL_FORMAT and LBL_ALIGNMENT, are shared by several
    /// panels.
    /// </summary>
    private void LoadContent()
    {
        // Menu
        btnFile.Text = LanguageResourceManager.LBL_FILE;
        btnEdit.Text = LanguageResourceManager.LBL_EDIT;
        btnInsert.Text = LanguageResourceManager.LBL_INSERT;
        btnLayout.Text = LanguageResourceManager.LBL_LAYOUT;
        btnView.Text = LanguageResourceManager.LBL_VIEW;
        btnHelp.Text = LanguageResourceManager.LBL_HELP;

        // Insert toolbar tooltips
        ToolTipProperties.SetText(btnAddText, LanguageResourceManager.LBL_ADD_TEXT);
        ToolTipProperties.SetText(btnAddBarcode, LanguageResourceManager.LBL_ADD_BARCODE);
        ToolTipProperties.SetText(btnAddAddress, LanguageResourceManager.LBL_ADD_ADDRESS);
        ToolTipProperties.SetText(btnAddImage, LanguageResourceManager.LBL_ADD_IMAGE);
        ToolTipProperties.SetText(btnAddShape, LanguageResourceManager.LBL_ADD_SHAPE);
        ToolTipProperties.SetText(btnAddCounter, LanguageResourceManager.LBL_ADD_COUNTER);
        ToolTipProperties.SetText(btnAddDateTime, LanguageResourceManager.LBL_ADD_DATE_TIME);

        // Label Size panel
        lblLabelSize.Text = LanguageResourceManager.LBL_LABEL_SIZE;
        lblDimensions.Text = LanguageResourceManager.LBL_DIMENSIONS;
        lblMargins.Text = LanguageResourceManager.LBL_MARGINS;
        lblCornerRadius.Text = LanguageResourceManager.LBL_CORNER_RADIUS;
        lblLabelWidth.Text = LanguageResourceManager.LBL_WIDTH;
        lblLabelHeight.Text = LanguageResourceManager.LBL_HEIGHT;
        lblTop.Text = LanguageResourceManager.LBL_TOP;
        lblBottom.Text = LanguageResourceManager.LBL_BOTTOM;
        lblLeft.Text = LanguageResourceManager.LBL_LEFT;
        lblRight.Text = LanguageResourceManager.LBL_RIGHT;
        btnReset.Text = LanguageResourceManager.LBL_RESET;
        btnApply.Text = LanguageResourceManager.LBL_APPLY;

        // Edit panel
        lblPositionSize.Text = LanguageResourceManager.LBL_POSITION_SIZE;
        lblObjectWidth.Text = LanguageResourceManager.LBL_WIDTH;
        lblObjectHeight.Text = LanguageResourceManager.LBL_HEIGHT;

        // Text Properties Panel
        lblTextProperties.Text = LanguageResourceManager.LBL_TEXT_PROPERTIES;
        lblContent.Text = LanguageResourceManager.LBL_CONTENT;
        lblFont.Text = LanguageResourceManager.LBL_FONT;
        lblSize.Text = LanguageResourceManager.LBL_SIZE;
        lblStyle.Text = LanguageResourceManager.LBL_STYLE;
        lblTextAlignment.Text = LanguageResourceManager.LBL_ALIGNMENT;
        lblLetterSpacing.Text = LanguageResourceManager.LBL_LETTER_SPACING;
        lblAdvancedOptions.Text = LanguageResourceManager.LBL_ADVANCED_OPTIONS;
        lblTextOrientation.Text = LanguageResourceManager.LBL_TEXT_ORIENTATION;
        btnOrientationHorizontal.Text = LanguageResourceManager.LBL_HORIZONTAL;
        btnOrientationVertical.Text = LanguageResourceManager.LBL_VERTICAL;
        lblRotation.Text = LanguageResourceManager.LBL_ROTATION;
        lblTextColor.Text = LanguageResourceManager.LBL_TEXT_COLOR;
        lblBackground.Text = LanguageResourceManager.LBL_BACKGROUND;
        lblShowBorder.Text = LanguageResourceManager.LBL_SHOW_BORDER;

        // Address Properties Panel
        lblAddressOptions.Text = LanguageResourceManager.LBL_OPTIONS;
        lblIMBTrackingFields.Text = LanguageResourceManager.LBL_IMB_FIELDS;
        FixUSAddressButton.Text = LanguageResourceManager.LBL_FIX_ADDRESS;
        lblIMBBarcodeID.Text = LanguageResourceManager.LBL_BARCODE_ID;
        lblIMBServiceType.Text = LanguageResourceManager.LBL_SERVICE_TYPE;
        lblIMBMailerID.Text = LanguageResourceManager.LBL_MAILER_ID;
        lblIMBSerialNumber.Text = LanguageResourceManager.LBL_SERIAL_NUMBER;
        lblIMBAutoSerial.Text = LanguageResourceManager.LBL_AUTO_SERIAL;
        lblIMBBarcodePosition.Text = LanguageResourceManager.LBL_BARCODE_POSITION;
        AddressBarcodeAboveButton.Text = LanguageResourceManager.LBL_ABOVE;
        AddressBarcodeBelowButton.Text = LanguageResourceManager.LBL_BELOW;
        lblAddressFormat.Text = LanguageResourceManager.LBL_FORMAT;
        lblAddressFontFamily.Text = LanguageResourceManager.LBL_FONT_FAMILY;
        lblAddressFontSize.Text = LanguageResourceManager.LBL_FONT_SIZE;
        lblAddressStyle.Text = LanguageResourceManager.LBL_STYLE;
        lblAddressAlignment.Text = LanguageResourceManager.LBL_ALIGNMENT;
        lblAddressLayout.Text = LanguageResourceManager.LBL_LAYOUT;
        lblAddressLineSpacing.Text = LanguageResourceManager.LBL_LINE_SPACING;
        lblAddressRotation.Text = LanguageResourceManager.LBL_ROTATION;
        lblAddressContacts.Text = LanguageResourceManager.LBL_CONTACTS;
        // The emoji prefix is fixed and only the text after it is localized; the print button
        // follows the same pattern.
        ImportAddressesButton.Text = "📁 " + LanguageResourceManager.LBL_IMPORT_ADDRESSES;
        lblImportCSVExcel.Text = LanguageResourceManager.LBL_IMPORT_CSV_EXCEL;
        lblSelectAddress.Text = LanguageResourceManager.LBL_SELECT_ADDRESS;
        lblMoreAddresses.Text = LanguageResourceManager.MSG_MORE_ADDRESSES;

        // Alignment buttons
        AlignLeftButton.Text = "◀";
        AlignCenterButton.Text = "|";
        AlignRightButton.Text = "▶";
        AddressAlignLeftButton.Text = "◀";
        AddressAlignCenterButton.Text = "|";
        AddressAlignRightButton.Text = "▶";

        // Image Properties Panel
        lblImageProperties.Text = LanguageResourceManager.LBL_IMAGE_PROPERTIES;
        SelectImageButton.Text = LanguageResourceManager.LBL_SELECT_IMAGE;
        ImageFileNameLabel.Text = LanguageResourceManager.LBL_NO_IMAGE;
        lblMaintainAspectRatio.Text = LanguageResourceManager.LBL_MAINTAIN_ASPECT_RATIO;
        ResetOriginalSizeButton.Text = LanguageResourceManager.LBL_RESET_ORIGINAL_SIZE;

        // Shape Properties Panel
        lblShapeProperties.Text = LanguageResourceManager.LBL_SHAPE_PROPERTIES;
        lblShapeType.Text = LanguageResourceManager.LBL_SHAPE_TYPE;
        lblFillColor.Text = LanguageResourceManager.LBL_FILL_COLOR;
        lblStrokeColor.Text = LanguageResourceManager.LBL_STROKE_COLOR;
        lblStrokeWidth.Text = LanguageResourceManager.LBL_STROKE_WIDTH;

        // Counter Properties Panel
        lblCounterProperties.Text = LanguageResourceManager.LBL_COUNTER_PROPERTIES;
        lblStartValue.Text = LanguageResourceManager.LBL_START_VALUE;
        lblIncrementBy.Text = LanguageResourceManager.LBL_INCREMENT_BY;
        lblLabelsNumber.Text = LanguageResourceManager.LBL_LABELS_NUMBER;
        lblCounterPrintMsg.Text = LanguageResourceManager.MSG_COUNTER_PRINT;
        lblCounterFormat.Text = LanguageResourceManager.LBL_FORMAT;
        lblPrefix.Text = LanguageResourceManager.LBL_PREFIX;
        lblSuffix.Text = LanguageResourceManager.LBL_SUFFIX;
        lblCounterAlignment.Text = LanguageResourceManager.LBL_ALIGNMENT;
        CounterAlignLeftButton.Text = "◀";
        CounterAlignCenterButton.Text = "|";
        CounterAlignRightButton.Text = "▶";

        // DateTime Properties Panel
        lblDateTimeProperties.Text = LanguageResourceManager.LBL_DATE_TIME_PROPERTIES;
        lblDateFormat.Text = LanguageResourceManager.LBL_FORMAT;
        lblDateAutoUpdate.Text = LanguageResourceManager.LBL_DATE_AUTO_UPDATE;
        lblDateAlignment.Text = LanguageResourceManager.LBL_ALIGNMENT;
        DateTimeAlignLeftButton.Text = "◀";
        DateTimeAlignCenterButton.Text = "|";
        DateTimeAlignRightButton.Text = "▶";

        // Edit Panel
        lblEditAddObject.Text = LanguageResourceManager.MSG_EDIT_ADD_OBJECT;
        btnDeleteObject.Text = LanguageResourceManager.LBL_DELETE_OBJECT;

        // Status Bar Labels
        btnPrint.Text = "🖨 " + LanguageResourceManager.LBL_PRINT;
    }

    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        RefreshCanvas();
    }

    /// <summary>
    /// Rebuilds the picker options from AvailableLabelSizes and reselects the option for the
    /// current label's size. Both the unit handlers and the view-model handler call it after
    /// anything that can change the list or the selection.
    /// </summary>
    private async Task RefreshLabelSizePicker()
    {
        await Task.Delay(50);

        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var currentSize = _viewModel.CurrentLabel?.Size;
                // With no current size or no size list, it returns and leaves the picker
                // untouched.
                if (currentSize == null || _viewModel.AvailableLabelSizes == null)
                    return;

                // The options are rebuilt from scratch, so each key is the size's FullDisplayName
                // as read at this moment.
                _viewModel.AvailableLabelSizesOptions.Clear();
                foreach (var size in _viewModel.AvailableLabelSizes)
                {
                    _viewModel.AvailableLabelSizesOptions.Add(new PickerOption<string, LabelSize>
                    {
                        Key = size.FullDisplayName,
                        Value = size
                    });
                }

                // Setting null first makes the picker rebind, even though the same collection
                // object is assigned again.
                LabelSizePicker.ItemsSource = null;
                LabelSizePicker.ItemsSource = _viewModel.AvailableLabelSizesOptions;

                // Matches by Id first, then falls back to width and height each within 0.01 inch.
                // Example: a current 4.0 × 6.0 size with an unknown Id matches an option of 4.005
                // × 5.995, but not one of 4.02 × 6.0.
                var selected = _viewModel.AvailableLabelSizesOptions.FirstOrDefault(o => o.Value.Id == currentSize.Id)
                ?? _viewModel.AvailableLabelSizesOptions.FirstOrDefault(o => Math.Abs(o.Value.WidthInches - currentSize.WidthInches) < 0.01 && Math.Abs(o.Value.HeightInches - currentSize.HeightInches) < 0.01);
                // If nothing matches, no selection is made.
                if (selected != null)
                {
                    LabelSizePicker.SelectedItem = selected;
                    _viewModel.SelectedAvailableLabelSizeOption = selected;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the picker can be left partly filled.
                LogHandler.LogError(ex);
            }
        });
    }

    /// <summary>
    /// An async void override cannot be awaited by its caller, so every step sits inside the try
    /// and failures only reach the log.
    /// </summary>
    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();
            Utilities.UIUtility.CloseMenu();

            // Has to finish before the picker rebuild, which reads CurrentLabel and
            // AvailableLabelSizes from the view model.
            await _viewModel.InitializeAsync();

            /// ovde smo ubacili refresh picker jer je problem sto ne moze da se uradi
            /// na oncurrent modelu tokom inicijalizacije
            await RefreshLabelSizePicker();

            RefreshCanvas();
            UpdateRulers();

            ScreenNavigationPicker.SelectedItem = "Main Design Interface";

            // Removing before adding keeps exactly one subscription when the page reappears.
            // Otherwise handlers would stack up and each change would redraw several times.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            LabelSize.OnUnitChanged -= OnUnitChanged;
            LabelSize.OnUnitChanged += OnUnitChanged;

            // The command is recreated on every appearance, replacing the previous one rather than
            // adding to it.
            LabelSizePicker.ItemTappedCommand = new Command((param) =>
            {
                // Taps without a selected label-size option are ignored.
                if (LabelSizePicker.SelectedItem is not PickerOption<string, LabelSize> option)
                {
                    return;
                }

                _viewModel.SelectedAvailableLabelSizeOption = option;
                // The size is written straight onto the current label, then loaded into the edit
                // fields, and only then is the canvas redrawn.
                _viewModel.CurrentLabel.Size = option.Value;
                _viewModel.LoadLabelSizeToEdit(option.Value);
                RefreshCanvas();
                UpdateRulers();
            });

            UnitsPicker.ItemTappedCommand = new Command(async (param) =>
            {
                // The metric choice comes from the view model's edit setting, not from the tapped
                // parameter.
                var useMetric = _viewModel.EditUseMetric;

                // promeni ruler glavne forme
                _rulerUnit = useMetric ? RulerUnit.Centimeters : RulerUnit.Inches;
                _viewModel.SelectedUnit = useMetric ? "Millimeters (mm)" : "Inches (in)";

                // promeni preko model u viewu
                LabelSize.OnUnitChanged -= OnUnitChanged;
                LabelSize.UseMetric = useMetric;
                LabelSize.OnUnitChanged += OnUnitChanged;

                _viewModel.SetDisplayUnit(useMetric);
                // Reloads the edit fields in the new unit before the picker and rulers are
                // rebuilt.
                _viewModel.LoadLabelSizeToEdit(_viewModel.CurrentLabel.Size);
                await RefreshLabelSizePicker();
                UpdateRulers();

                // The position/size panel is refreshed only while an object is selected.
                if (_viewModel.SelectedObject != null)
                    UpdatePositionSizePanel(_viewModel.SelectedObject);
            });
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    /// <summary>
    /// Detaches only the two handlers OnAppearing attached. The picker commands and ActionSingleton
    /// delegates stay in place.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Utilities.UIUtility.CloseMenu();

        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        LabelSize.OnUnitChanged -= OnUnitChanged;
    }

    /// <summary>
    /// The canvas and rulers are redrawn even when the label has no size; only the edit-field
    /// reload is skipped.
    /// </summary>
    private void OnLabelSizeChanged(object sender, EventArgs e)
    {
        try
        {
            RefreshCanvas();
            UpdateRulers();
            if (_viewModel.CurrentLabel?.Size != null)
            {
                _viewModel.LoadLabelSizeToEdit(_viewModel.CurrentLabel.Size);
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    /// <summary>
    /// Leaving for the Welcome Screen detaches the handlers before popping to the root page.
    /// Template Selection pushes a new page without a navigation bar on top of this one.
    /// </summary>
    private async Task HandleScreenNavigation(string selected)
    {
        if (selected == "Welcome Screen")
        {
            try
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                LabelSize.OnUnitChanged -= OnUnitChanged;

                await Navigation.PopToRootAsync();

                // Runs a full collection after the pop, once this page's handlers have been
                // detached.
                GC.Collect();
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }
        else if (selected == "Template Selection")
        {
            var templateSelectionPage = new TemplateSelectionPage();
            NavigationPage.SetHasNavigationBar(templateSelectionPage, false);
            await Navigation.PushAsync(templateSelectionPage);
        }

        // After any choice other than Welcome Screen, the picker is set back to this page's entry,
        // so it shows the correct screen when the user returns.
        if (selected != "Welcome Screen")
        {
            ScreenNavigationPicker.SelectedItem = "Main Design Interface";
        }
    }

    /// <summary>
    /// Dispatches on the property name; properties not listed here are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentLabel))
        {
            // This block is posted to the main thread. The code after it runs first, selecting
            // from the old option list, and the posted rebuild then reselects against the fresh
            // list.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await RefreshLabelSizePicker();
                RefreshCanvas();
                UpdateRulers();

                // The callback hands over the restored addresses, which replace the imported list
                // before the address picker is refilled.
                await _viewModel.RestoreDataSourcesAsync(addresses =>
                {
                    _importedAddresses = addresses;
                    UpdateAddressListPicker(true);
                });
            });

            if (_viewModel.CurrentLabel?.Size != null)
            {
                var selected = _viewModel.AvailableLabelSizesOptions.FirstOrDefault(o => o.Value.Id == _viewModel.CurrentLabel.Size.Id);

                if (selected != null)
                {
                    LabelSizePicker.SelectedItem = selected;
                    _viewModel.SelectedAvailableLabelSizeOption = selected;
                }
            }
        }
        else if (e.PropertyName == nameof(MainViewModel.SelectedObject))
        {
            UpdatePropertyPanelVisibility();
        }
        else if (e.PropertyName == nameof(MainViewModel.ZoomLevel))
        {
            RefreshCanvas();
            UpdateRulers();
        }
        else if (e.PropertyName == nameof(MainViewModel.HasLabelSizeChanges) && !_viewModel.HasLabelSizeChanges)
        {
            RefreshCanvas();
            UpdateRulers();
        }
        else if (e.PropertyName == nameof(MainViewModel.AvailableLabelSizes))
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await RefreshLabelSizePicker();
            });
        }
    }

    /// <summary>
    /// Runs when LabelSize.OnUnitChanged is raised and mirrors the unit picker command, reading the
    /// static flag instead. It does not call LoadLabelSizeToEdit.
    /// </summary>
    private async void OnUnitChanged()
    {
        _rulerUnit = LabelSize.UseMetric ? RulerUnit.Centimeters : RulerUnit.Inches;
        _viewModel.SelectedUnit = LabelSize.UseMetric ? "Millimeters (mm)" : "Inches (in)";
        _viewModel.SetDisplayUnit(LabelSize.UseMetric);
        await RefreshLabelSizePicker();
        UpdateRulers();

        if (_viewModel.SelectedObject != null)
            UpdatePositionSizePanel(_viewModel.SelectedObject);
    }

    /// <summary>
    /// Hides all seven property panels, including the barcode settings view, so the caller can then
    /// show at most one.
    /// </summary>
    private void HideAllPropertyPanels()
    {
        TextPropertiesPanel.IsVisible = false;
        BarcodeSettingsView.IsVisible = false;
        AddressPropertiesPanel.IsVisible = false;
        ImagePropertiesPanel.IsVisible = false;
        ShapePropertiesPanel.IsVisible = false;
        CounterPropertiesPanel.IsVisible = false;
        DateTimePropertiesPanel.IsVisible = false;
    }
}
