/*
 * Drives the settings panel for a barcode label object. The constructor fills the controls with
 * localized text, seeds private fields from the barcode that the view model has selected, and then
 * calls InitializeDefaultStates. That method wires the picker commands and the slider and toggle
 * handlers, then pushes the field values into the controls. The fields are the single record of
 * the current choices: the Set*Picker and Update*Buttons methods read them to decide which picker
 * item is selected and which button is highlighted. Active buttons get the accent colour #D97D4E
 * with white text.
 */
using JalveDex.Core;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using System.Runtime.Versioning;


namespace JalveDex.Views;


[SupportedOSPlatform("windows")]
[SupportedOSPlatform("maccatalyst15.0")]
public partial class BarcodeSettingsView : ContentView
{
    /// <summary>
    /// Barcode generator dependency; it stays null when the parameterless constructor is used.
    /// </summary>
    private readonly IBarcodeGeneratorService _barcodeService;
    private readonly MainViewModel _viewModel;
    private readonly MainPage _mainPage;
    private string _currentFileName;
    /// <summary>
    /// Columns of the imported data file; the column picker refuses any selection while this is
    /// null or empty.
    /// </summary>
    private List<string> _availableColumns;
    private Dictionary<string, string> _previewData;
    private List<Dictionary<string, string>> _allRowsData;
    private string _selectedColumn;
    /// <summary>
    /// These string defaults must match the picker items and the literals compared in the Update*
    /// methods, or nothing shows as selected.
    /// </summary>
    private string _selectedBarcodeType = "Code 128";
    private string _selectedSize = "Medium";
    private TextAlignmentOption _selectedBarcodeAlignment = TextAlignmentOption.Center;
    private bool _showHumanReadableText = true;
    private string _selectedTextPosition = "Below";
    private string _selectedTextFont = "Arial";
    private string _selectedTextSize = "10";
    private string _selectedTextAlignment = "Center";
    private Color _selectedTextColor = Colors.Black;
    private bool _isBold, _isItalic, _isUnderline;
    private double _letterSpacing = 0;
    /// <summary>
    /// Degrees; only 90, 180 and 270 are matched explicitly, and any other value highlights the 0°
    /// button.
    /// </summary>
    private int _selectedRotation;
    private string _currentBarcodeText = string.Empty; // Store generated barcode text
    private string? _currentFilePath; // Store full file path for reimporting

    /// <summary>
    /// Builds only the XAML tree: no text is loaded, no handlers are wired and no dependencies are
    /// set.
    /// </summary>
    public BarcodeSettingsView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// InitializeComponent must come first because LoadContent writes to the named controls.
    /// LoadContent runs before the dependencies are assigned because it reads only static resource
    /// strings.
    /// </summary>
    public BarcodeSettingsView(MainViewModel viewModel, MainPage mainPage, IBarcodeGeneratorService barcodeService)
    {

        InitializeComponent();
        LoadContent();
        _viewModel = viewModel;
        _mainPage = mainPage;
        _barcodeService = barcodeService;
        _previewData = new Dictionary<string, string>();
        _allRowsData = new List<Dictionary<string, string>>();

        // Initialize barcode-specific fields
        if (_viewModel?.SelectedObject is BarcodeLabelObject barcode)
        {
            // Restore ManualBarcodeData if it exists, otherwise use BarcodeData
            if (string.IsNullOrEmpty(barcode.ManualBarcodeData))
            {
                // Seeds the manual text from the bound data, so switching to manual entry starts
                // with the value the barcode already shows.
                barcode.ManualBarcodeData = barcode.BarcodeData ?? string.Empty;
            }
            
            // Restore imported data state
            RestoreImportedData(barcode);
            // Restore barcode settings
            RestoreBarcodeSettings(barcode);
        }
        
        // Runs after the restore so the pickers and buttons reflect the restored fields rather
        // than the declared defaults.
        InitializeDefaultStates();
        // Subscribes to a process-wide action, so other parts of the app can ask this view to drop
        // editor focus.
        ActionSingleton.Instance.UnfocusBarcodeManualEditorAction += UnfocusBarcodeManualEditor;
    }

    private void LoadContent()
    {

        BarcodeSettingsHeaderLabel.Text = LanguageResourceManager.LBL_BARCODE_SETTINGS;
        BarcodeTypeLabel.Text = LanguageResourceManager.LBL_BARCODE_TYPE;
        DataSourceLabel.Text = LanguageResourceManager.LBL_DATA_SOURCE;
        ManualToggleBtn.Text = LanguageResourceManager.LBL_MANUAL;
        DataToggleBtn.Text = LanguageResourceManager.LBL_FROM_DATA;
        BarcodeDataLabel.Text = LanguageResourceManager.LBL_BARCODE_DATA;
        // The 340 here is the same limit shown by the character counter once existing data is
        // loaded.
        BarcodeDataEntry.Placeholder = $"Enter barcode data...";
        BarcodeCharCountLabel.Text = $"0/340 characters";
        DataSourceHeaderLabel.FormattedText = new FormattedString
        {
            Spans =
            {
                new Span { Text = "📊 ", FontSize = 14 },
                new Span { Text = LanguageResourceManager.LBL_DATA_SOURCE }
            }
        };
        SelectColumnLabel.Text = LanguageResourceManager.LBL_SELECT_COLUMN;
        DataPreviewLabel.Text = LanguageResourceManager.LBL_PREVIEW_DATA;
        ChangeFileButton.Text = LanguageResourceManager.LBL_CHANGE_FILE;
        SizeLabel.Text = LanguageResourceManager.LBL_SIZE;
        BarcodeSizeSmallButton.Text = LanguageResourceManager.LBL_SMALL;
        BarcodeSizeMediumButton.Text = LanguageResourceManager.LBL_MEDIUM;
        BarcodeSizeLargeButton.Text = LanguageResourceManager.LBL_LARGE;
        AlignmentLabel.Text = LanguageResourceManager.LBL_ALIGNMENT;
        BarcodeAlignLeftButton.Text = "◀";
        BarcodeAlignCenterButton.Text = "|";
        BarcodeAlignRightButton.Text = "▶";
        HumanReadableTextHeaderLabel.Text = LanguageResourceManager.LBL_HUMAN_READABLE_TEXT;
        ShowTextBarcodeLabel.Text = LanguageResourceManager.LBL_SHOW_TEXT;
        TextPositionLabel.Text = LanguageResourceManager.LBL_TEXT_POSITION;
        BarcodeTextAboveButton.Text = LanguageResourceManager.LBL_ABOVE;
        BarcodeTextBelowButton.Text = LanguageResourceManager.LBL_BELOW;
        FontFamilyLabel.Text = LanguageResourceManager.LBL_FONT_FAMILY;
        FontSizeLabel.Text = LanguageResourceManager.LBL_FONT_SIZE;
        StyleLabel.Text = LanguageResourceManager.LBL_STYLE;
        BarcodeTextBoldButton.Text = "B";
        BarcodeTextItalicButton.Text = "I";
        BarcodeTextUnderlineButton.Text = "U";
        LetterSpacingLabel.Text = LanguageResourceManager.LBL_LETTER_SPACING;
        TightLabel.Text = "Tight";
        BarcodeLetterSpacingValueLabel.Text = "Normal (0px)";
        WideLabel.Text = "Wide";
        TextAlignmentLabel.Text = LanguageResourceManager.LBL_TEXT_ALIGNMENT;
        BarcodeTextAlignLeftButton.Text = "◀";
        BarcodeTextAlignCenterButton.Text = "|";
        BarcodeTextAlignRightButton.Text = "▶";
        TextColorLabel.Text = LanguageResourceManager.LBL_TEXT_COLOR;
        AdvancedHeaderLabel.Text = LanguageResourceManager.LBL_ADVANCED;
        RotationLabel.Text = LanguageResourceManager.LBL_ROTATION;
        BarcodeRotation0Button.Text = "0°";
        BarcodeRotation90Button.Text = "90°";
        BarcodeRotation180Button.Text = "180°";
        BarcodeRotation270Button.Text = "270°";
    }

    private void InitializeDefaultStates()
    {

        BarcodeLetterSpacingSlider.ValueChanged += OnBarcodeLetterSpacingChanged;
        BarcodeLetterSpacingSlider.DragCompleted += OnBarcodeLetterSpacingDragCompleted;
        ToggleThumb.Toggled += OnToggleThumbToggled;
        
        // Each command ignores its parameter and reads SelectedItem instead; a selection that is
        // not a string is ignored.
        BarcodeTypePicker.ItemTappedCommand = new Command((param) =>
        {
            if (BarcodeTypePicker.SelectedItem is string selectedType)
            {
                OnBarcodeTypeChangedInternal(selectedType);
            }
        });

        BarcodeTextFontPicker.ItemTappedCommand = new Command((param) =>
        {
            if (BarcodeTextFontPicker.SelectedItem is string selectedFont)
            {
                OnBarcodeTextFontChangedInternal(selectedFont);
            }
        });

        BarcodeTextSizePicker.ItemTappedCommand = new Command((param) =>
        {
            // Sizes that fail to parse as a number are dropped without notice, and the field keeps
            // its previous value.
            if (BarcodeTextSizePicker.SelectedItem is string sizeStr && double.TryParse(sizeStr, out double size))
            {
                OnBarcodeTextSizeChangedInternal(sizeStr, size);
            }
        });

        BarcodeTextColorPicker.ItemTappedCommand = new Command((param) =>
        {
            if (BarcodeTextColorPicker.SelectedItem is string colorName)
            {
                OnBarcodeTextColorChangedInternal(colorName);
            }
        });

        // Async because it may await an alert before it returns.
        ColumnPicker.ItemTappedCommand = new Command(async (param) =>
        {
            // Check if data is imported before allowing selection
            if (_availableColumns == null || _availableColumns.Count == 0)
            {
                // If there is no main page, the alert is skipped, but the selection is still
                // refused.
                var page = Application.Current?.MainPage;
                if (page != null)
                {
                    await page.DisplayAlert("No Data", "Please import a data file first.", "OK");
                }
                return;
            }
            
            if (ColumnPicker.SelectedItem is string columnName)
            {
                OnColumnChangedInternal(columnName);
            }
        });

        // Set barcode text from existing barcode data
        if (_viewModel?.SelectedObject is BarcodeLabelObject currentBarcode)
        {
            // Use the appropriate data source based on UseDataSource flag
            string barcodeData;
            // Each mode prefers its own field and falls back to the other. For example, with
            // UseDataSource false, ManualBarcodeData "ABC" and BarcodeData "123", the entry shows
            // "ABC". Only null falls through, so an empty string in the preferred field is shown
            // as empty.
            if (currentBarcode.UseDataSource)
            {
                // Use data from column/import
                barcodeData = currentBarcode.BarcodeData ?? currentBarcode.ManualBarcodeData ?? string.Empty;
            }
            else
            {
                // Use manual input
                barcodeData = currentBarcode.ManualBarcodeData ?? currentBarcode.BarcodeData ?? string.Empty;
            }
            BarcodeDataEntry.Text = barcodeData;
            // The counter uses the string length, so the count for "ABC" reads 3/340.
            BarcodeCharCountLabel.Text = $"{barcodeData.Length}/340 characters";
            
            // Restore imported data state
            RestoreImportedData(currentBarcode);
            // Restore barcode settings
            RestoreBarcodeSettings(currentBarcode);
            
            // Set the toggle state and update UI based on UseDataSource flag
            bool isManual = !currentBarcode.UseDataSource;
            
            // The toggle buttons and the two panels are always set together, so exactly one
            // data-source panel is visible.
            if (!isManual)
            {
                // Set Data toggle as active
                SetActiveButton(DataToggleBtn);
                SetInactiveButton(ManualToggleBtn);
                ManualBarcodePanel.IsVisible = false;
                DataBarcodePanel.IsVisible = true;
            }
            else
            {
                // Set Manual toggle as active
                SetActiveButton(ManualToggleBtn);
                SetInactiveButton(DataToggleBtn);
                ManualBarcodePanel.IsVisible = true;
                DataBarcodePanel.IsVisible = false;
            }
        }

        // Pushes the current field values into the pickers and buttons; these calls must stay
        // after the restore above.
        SetBarcodeTypePicker();
        SetTextFontPicker();
        SetTextSizePicker();
        SetTextColorPicker();
        UpdateBarcodeSizeButtons();
        UpdateBarcodeAlignmentButtons();
        UpdateTextStyleButtons();
        UpdateTextPositionButtons();
        UpdateTextAlignmentButtons();
        UpdateRotationButtons();

        // Set initial toggle state
        ToggleThumb.IsToggled = _showHumanReadableText;
        // The text options panel is shown only while human-readable text is enabled, matching the
        // toggle.
        BarcodeTextOptionsPanel.IsVisible = _showHumanReadableText;

        // Set initial letter spacing
        BarcodeLetterSpacingSlider.Value = _letterSpacing;
    }

    private void SetBarcodeTypePicker()
    {
        BarcodeTypePicker.SelectedItem = _selectedBarcodeType;
    }
    private void SetTextFontPicker()
    {
        BarcodeTextFontPicker.SelectedItem = _selectedTextFont;
    }

    private void SetTextSizePicker()
    {
        BarcodeTextSizePicker.SelectedItem = _selectedTextSize;
    }

    private void SetTextColorPicker()
    {
        BarcodeTextColorPicker.SelectedItem = GetColorName(_selectedTextColor);
    }

    /// <summary>
    /// Reverse lookup used to select the matching picker item. Any colour not in this list,
    /// including a custom ARGB value, is shown as "Black".
    /// </summary>
    private string GetColorName(Color color)
    {
        if (color == Colors.Black) return "Black";
        if (color == Colors.White) return "White";
        if (color == Colors.Red) return "Red";
        if (color == Colors.Blue) return "Blue";
        if (color == Colors.Green) return "Green";
        if (color == Colors.Yellow) return "Yellow";
        if (color == Colors.Orange) return "Orange";
        if (color == Colors.Purple) return "Purple";
        if (color == Colors.Gray) return "Gray";
        if (color == Colors.Brown) return "Brown";
        if (color == Colors.Pink) return "Pink";
        if (color == Colors.Cyan) return "Cyan";
        return "Black";
    }

    private void UpdateTextStyleButtons()
    {
        UpdateStyleButton(BarcodeTextBoldButton, _isBold);
        UpdateStyleButton(BarcodeTextItalicButton, _isItalic);
        UpdateStyleButton(BarcodeTextUnderlineButton, _isUnderline);
    }

    /// <summary>
    /// Active state is a filled accent button with no border; inactive state is white with a 1px
    /// grey border.
    /// </summary>
    private void UpdateStyleButton(Button button, bool isActive)
    {
        if (isActive)
        {
            button.BackgroundColor = Color.FromArgb("#D97D4E");
            button.TextColor = Colors.White;
            button.BorderWidth = 0;
            button.BorderColor = Colors.Transparent;
        }
        else
        {
            button.BackgroundColor = Colors.White;
            button.TextColor = Color.FromArgb("#333333");
            button.BorderColor = Color.FromArgb("#DDDDDD");
            button.BorderWidth = 1;
        }
    }

    private void UpdateTextPositionButtons()
    {
        // Any position other than "Above", including an unexpected string, highlights the Below
        // button.
        if (_selectedTextPosition == "Above")
        {
            BarcodeTextAboveButton.BackgroundColor = Color.FromArgb("#D97D4E");
            BarcodeTextAboveButton.TextColor = Colors.White;
            BarcodeTextAboveButton.FontAttributes = FontAttributes.Bold;
            BarcodeTextAboveButton.BorderWidth = 0;
            BarcodeTextAboveButton.BorderColor = Colors.Transparent;
            SetInactiveTextPositionButton(BarcodeTextBelowButton);
        }
        else
        {
            BarcodeTextBelowButton.BackgroundColor = Color.FromArgb("#D97D4E");
            BarcodeTextBelowButton.TextColor = Colors.White;
            BarcodeTextBelowButton.FontAttributes = FontAttributes.Bold;
            BarcodeTextBelowButton.BorderWidth = 0;
            BarcodeTextBelowButton.BorderColor = Colors.Transparent;
            SetInactiveTextPositionButton(BarcodeTextAboveButton);
        }
    }


    private void UpdateTextAlignmentButtons()
    {
        // Reset all the buttons first, so only the selected one keeps the accent colour. Any value
        // other than "Left" or "Right" highlights Center.
        ResetTextAlignmentButtons();
        Button activeButton = _selectedTextAlignment switch
        {
            "Left" => BarcodeTextAlignLeftButton,
            "Right" => BarcodeTextAlignRightButton,
            _ => BarcodeTextAlignCenterButton
        };

        activeButton.BackgroundColor = Color.FromArgb("#D97D4E");
        activeButton.TextColor = Colors.White;
        activeButton.FontAttributes = FontAttributes.Bold;
    }

    private void UpdateRotationButtons()
    {
        // Unlike the text alignment buttons, the active rotation button also has its border
        // removed.
        ResetRotationButtons();
        Button activeButton = _selectedRotation switch
        {
            90 => BarcodeRotation90Button,
            180 => BarcodeRotation180Button,
            270 => BarcodeRotation270Button,
            _ => BarcodeRotation0Button
        };

        activeButton.BackgroundColor = Color.FromArgb("#D97D4E");
        activeButton.TextColor = Colors.White;
        activeButton.FontAttributes = FontAttributes.Bold;
        activeButton.BorderWidth = 0;
    }
}
