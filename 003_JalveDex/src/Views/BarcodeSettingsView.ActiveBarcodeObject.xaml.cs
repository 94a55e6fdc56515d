/*
 * Code-behind for the barcode settings panel. RefreshSettings copies the view model's
 * ActiveBarcodeObject into the pickers, toggle buttons, slider and entry, and shows or hides the
 * imported-column section. The event handlers then write each change to the active object or the
 * view model. Most of them finish in ApplyBarcodeSize, which rebuilds BarcodeOptions from the
 * active object, asks the barcode service for a new image and makes the main page redraw its
 * canvas. Button highlighting goes through only SetActiveButton and SetInactiveButton, and every
 * group is reset before one button is marked.
 */
using System;
using System.Runtime.Versioning;
using JalveDex.ViewModels;
using JalveDex.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using static JalveDex.ViewModels.MainViewModel;
using JalveDex.Services;

namespace JalveDex.Views
{
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("maccatalyst15.0")]
    public partial class BarcodeSettingsView : ContentView
    {
        /// <summary>
        /// Gates OnBarcodeDataEntryTextChanged: only while this is true does typing copy into
        /// BarcodeData and update the character count. UnfocusBarcodeManualEditor clears it.
        /// </summary>
        private bool _isManualEditing = false;
        /// <summary>
        /// Set only by the three-argument constructor. Most methods dereference it without a null
        /// check, so a view built with the parameterless constructor needs this set before any
        /// refresh or event handler runs.
        /// </summary>
        private MainViewModel _viewModel;
        private MainPage _mainPage;
        /// <summary>
        /// Used with a null-conditional call in ApplyBarcodeSize, so with no service the active
        /// object's BarcodeImage is set to null.
        /// </summary>
        private IBarcodeGeneratorService _barcodeService;
        /// <summary>
        /// Taken from the active object in RestoreImportedData and written back by SaveImportedData
        /// only when non-empty, so an empty value never clears a stored path.
        /// </summary>
        private string _importedFilePath;

        /// <summary>
        /// Builds only the XAML tree. With no view model it skips LoadContent and leaves all
        /// dependencies null.
        /// </summary>
        public BarcodeSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores the dependencies and applies the default highlights. It does not read the active
        /// object; RefreshSettings does that later.
        /// </summary>
        public BarcodeSettingsView(MainViewModel viewModel, MainPage mainPage, IBarcodeGeneratorService barcodeService)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _mainPage = mainPage;
            _barcodeService = barcodeService;

            LoadContent();
        }

        private void LoadContent()
        {
            InitializeDefaultStates();
        }

        /// <summary>
        /// Bold, centered text and text-below start highlighted. The last two match the default
        /// branches of UpdateTextAlignmentButtons and UpdateTextPositionButtons.
        /// </summary>
        private void InitializeDefaultStates()
        {
            SetActiveButton(BarcodeTextBoldButton);
            SetActiveButton(BarcodeTextAlignCenterButton);
            SetActiveButton(BarcodeTextBelowButton);
        }

        /// <summary>
        /// Linear search for an item equal to the stored type, compared with case-sensitive string
        /// equality. A null or empty type selects index 0. A non-empty type that matches no item
        /// leaves the current selection unchanged.
        /// </summary>
        private void SetBarcodeTypePicker()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            if (!string.IsNullOrEmpty(_viewModel.ActiveBarcodeObject.BarcodeType))
            {
                for (int i = 0; i < BarcodeTypePicker.Items.Count; i++)
                {
                    if (BarcodeTypePicker.Items[i] == _viewModel.ActiveBarcodeObject.BarcodeType)
                    {
                        BarcodeTypePicker.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                BarcodeTypePicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same search as SetBarcodeTypePicker, applied to the font family. An unmatched name keeps
        /// the previous selection, while an empty name falls back to the first font.
        /// </summary>
        private void SetTextFontPicker()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            string fontFamily = _viewModel.ActiveBarcodeObject.TextFontFamily;
            if (!string.IsNullOrEmpty(fontFamily))
            {
                for (int i = 0; i < BarcodeTextFontPicker.Items.Count; i++)
                {
                    if (BarcodeTextFontPicker.Items[i] == fontFamily)
                    {
                        BarcodeTextFontPicker.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                BarcodeTextFontPicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Sizes are matched as text. The stored size is truncated and "pt" is appended, so 12.7
        /// looks for "12pt". Zero or a negative size selects index 0, and a size with no matching
        /// item leaves the selection as it was.
        /// </summary>
        private void SetTextSizePicker()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            double fontSize = _viewModel.ActiveBarcodeObject.BarcodeTextFontSize;
            if (fontSize > 0)
            {
                string sizeText = $"{(int)fontSize}pt";
                for (int i = 0; i < BarcodeTextSizePicker.Items.Count; i++)
                {
                    if (BarcodeTextSizePicker.Items[i] == sizeText)
                    {
                        BarcodeTextSizePicker.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                BarcodeTextSizePicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Unlike the other pickers, color names are matched ignoring case, so a stored "red"
        /// selects an item "Red".
        /// </summary>
        private void SetTextColorPicker()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            string textColor = _viewModel.ActiveBarcodeObject.TextColor;
            if (!string.IsNullOrEmpty(textColor))
            {
                for (int i = 0; i < BarcodeTextColorPicker.Items.Count; i++)
                {
                    if (BarcodeTextColorPicker.Items[i].Equals(textColor, StringComparison.OrdinalIgnoreCase))
                    {
                        BarcodeTextColorPicker.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                BarcodeTextColorPicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Highlights come from the active object's flags, not from the view model's
        /// IsTextBold/IsTextItalic/IsTextUnderline.
        /// </summary>
        private void UpdateTextStyleButtons()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            UpdateStyleButton(BarcodeTextBoldButton, _viewModel.ActiveBarcodeObject.IsTextBold);
            UpdateStyleButton(BarcodeTextItalicButton, _viewModel.ActiveBarcodeObject.IsTextItalic);
            UpdateStyleButton(BarcodeTextUnderlineButton, _viewModel.ActiveBarcodeObject.IsTextUnderline);
        }

        private void UpdateStyleButton(Button button, bool isActive)
        {
            if (isActive)
            {
                SetActiveButton(button);
            }
            else
            {
                SetInactiveButton(button);
            }
        }

        /// <summary>
        /// A null position is treated as "Below". Both position buttons are cleared first, so when
        /// text is hidden neither stays highlighted.
        /// </summary>
        private void UpdateTextPositionButtons()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            bool showText = _viewModel.ActiveBarcodeObject.ShowTextBarcode;
            string textPosition = _viewModel.ActiveBarcodeObject.BarcodeTextPosition ?? "Below";
            
            ResetTextPositionButtons();
            
            // Hidden text disables and dims the whole text-options panel, then returns before the
            // view model's position is touched.
            if (!showText)
            {
                BarcodeTextOptionsPanel.IsEnabled = false;
                BarcodeTextOptionsPanel.Opacity = 0.25;
                return;
            }
            else
            {
                BarcodeTextOptionsPanel.IsEnabled = true;
                BarcodeTextOptionsPanel.Opacity = 1.0;
            }

            // Any value other than "Above" is normalized to "Below" and written back to the view
            // model, so an unrecognized stored position becomes "Below" there.
            switch (textPosition)
            {
                case "Above":
                    SetActiveButton(BarcodeTextAboveButton);
                    _viewModel.BarcodeTextPosition = "Above";
                    break;
                case "Below":
                default:
                    SetActiveButton(BarcodeTextBelowButton);
                    _viewModel.BarcodeTextPosition = "Below";
                    break;
            }
        }

        /// <summary>
        /// Drives the text-alignment button group. An enum value outside Left/Right/Center
        /// highlights Center.
        /// </summary>
        private void UpdateTextAlignmentButtons()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            ResetTextAlignmentButtons();

            switch (_viewModel.ActiveBarcodeObject.BarcodeTextAlignment)
            {
                case BarcodeTextAlignment.Left:
                    SetActiveButton(BarcodeTextAlignLeftButton);
                    break;
                case BarcodeTextAlignment.Right:
                    SetActiveButton(BarcodeTextAlignRightButton);
                    break;
                case BarcodeTextAlignment.Center:
                default:
                    SetActiveButton(BarcodeTextAlignCenterButton);
                    break;
            }
        }

        /// <summary>
        /// Highlights one of four rotation buttons, and any unlisted enum value falls back to the
        /// 0° button.
        /// </summary>
        private void UpdateRotationButtons()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            ResetRotationButtons();

            switch (_viewModel.ActiveBarcodeObject.BarcodeTextRotation)
            {
                case BarcodeTextRotation.Rotate0:
                    SetActiveButton(BarcodeRotation0Button);
                    break;
                case BarcodeTextRotation.Rotate90:
                    SetActiveButton(BarcodeRotation90Button);
                    break;
                case BarcodeTextRotation.Rotate180:
                    SetActiveButton(BarcodeRotation180Button);
                    break;
                case BarcodeTextRotation.Rotate270:
                    SetActiveButton(BarcodeRotation270Button);
                    break;
                default:
                    SetActiveButton(BarcodeRotation0Button);
                    break;
            }
        }

        /// <summary>
        /// The column section is shown only when the view model has headers and the object
        /// remembers a file path. Otherwise it is hidden and _importedFilePath keeps its earlier
        /// value.
        /// </summary>
        private void RestoreImportedData(BarcodeLabelObject barcodeObj)
        {
            if (_viewModel.ImportedDataHeaders != null && barcodeObj.ImportedFilePath != null)
            {
                ColumnSelectorSection.IsVisible = true;
                _importedFilePath = barcodeObj.ImportedFilePath;

                // Checks the stored column index against the header count before using it, so a
                // stale index (for example 5 with 3 headers) leaves the picker and data untouched.
                if (barcodeObj.SelectedDataColumnIndex >= 0 && barcodeObj.SelectedDataColumnIndex < _viewModel.ImportedDataHeaders.Count)
                {
                    ColumnPicker.SelectedIndex = barcodeObj.SelectedDataColumnIndex;
                    UpdatePreviewForFirstRow();
                }

                // Counts the characters of BarcodeData as it stands after any first-row preview.
                BarcodeCharCountLabel.Text = barcodeObj.BarcodeData.Length.ToString();
            }
            else
            {
                ColumnSelectorSection.IsVisible = false;
            }
        }

        /// <summary>
        /// Sets the active object's data to the first imported row's value for the selected column.
        /// With headers ["Sku","Name"] and index 1, it reads row 0 under "Name". A row without that
        /// key gives "".
        /// </summary>
        private void UpdatePreviewForFirstRow()
        {
            if (_viewModel.ImportedDataHeaders == null || _viewModel.ActiveBarcodeObject == null || _viewModel.ImportedData == null)
                return;

            int selectedColIndex = _viewModel.ActiveBarcodeObject.SelectedDataColumnIndex;
            // Needs a valid column index and at least one row; otherwise BarcodeData is left
            // unchanged.
            if (selectedColIndex >= 0 && selectedColIndex < _viewModel.ImportedDataHeaders.Count && _viewModel.ImportedData.Count > 0)
            {
                string header = _viewModel.ImportedDataHeaders[selectedColIndex];
                var firstRow = _viewModel.ImportedData[0];
                _viewModel.ActiveBarcodeObject.BarcodeData = firstRow.TryGetValue(header, out string value) ? value : "";
            }
        }

        /// <summary>
        /// Pushes a stored object's settings into both the view model and the controls. Style flags
        /// are copied into the view model before their buttons are redrawn. The image is not
        /// regenerated here.
        /// </summary>
        private void RestoreBarcodeSettings(BarcodeLabelObject barcodeObj)
        {
            SetBarcodeTypePicker();
            
            if (barcodeObj.IsBarcodeDataSource)
            {
                SetActiveButton(DataToggleBtn);
                SetInactiveButton(ManualToggleBtn);
            }
            else
            {
                SetActiveButton(ManualToggleBtn);
                SetInactiveButton(DataToggleBtn);
            }
            DataBarcodePanel.IsVisible = barcodeObj.IsBarcodeDataSource;
            ManualBarcodePanel.IsVisible = !barcodeObj.IsBarcodeDataSource;
            // Filled before RestoreImportedData runs, so the entry shows the object's data from
            // before any first-row preview replaces it.
            BarcodeDataEntry.Text = barcodeObj.BarcodeData;
            
            _viewModel.IsBarcodeDataSource = barcodeObj.IsBarcodeDataSource;
            
            UpdateBarcodeSizeButtons();
            UpdateBarcodeAlignmentButtons();
            UpdateRotationButtons();
            
            bool showText = barcodeObj.ShowTextBarcode;
            _viewModel.ShowTextBarcode = showText;
            // Moves the custom switch thumb 20 units right when text is shown, as
            // OnToggleThumbToggled does for user toggles.
            ToggleThumb.TranslationX = showText ? 20 : 0;
            
            SetTextFontPicker();
            
            _viewModel.IsTextBold = barcodeObj.IsTextBold;
            _viewModel.IsTextItalic = barcodeObj.IsTextItalic;
            _viewModel.IsTextUnderline = barcodeObj.IsTextUnderline;
            UpdateTextStyleButtons();
            
            SetTextSizePicker();
            // The slider clamps to its own range, while the label shows the stored value with one
            // decimal, so 1.234 shows "1.2".
            BarcodeLetterSpacingSlider.Value = barcodeObj.LetterSpacing;
            LetterSpacingLabel.Text = $"{barcodeObj.LetterSpacing:F1}";
            
            SetTextColorPicker();
            
            UpdateTextPositionButtons();
            UpdateTextAlignmentButtons();
        }

        /// <summary>
        /// Copies the view model's imported rows and this view's remembered file path onto the
        /// active object, plus the column picker's index, which is -1 when nothing is selected.
        /// </summary>
        private void SaveImportedData()
        {
            if (_viewModel.ActiveBarcodeObject == null)
                return;

            if (_viewModel.ImportedData != null)
                _viewModel.ActiveBarcodeObject.TemplateData = _viewModel.ImportedData;

            if (!string.IsNullOrEmpty(_importedFilePath))
                _viewModel.ActiveBarcodeObject.ImportedFilePath = _importedFilePath;

            _viewModel.ActiveBarcodeObject.SelectedDataColumnIndex = ColumnPicker.SelectedIndex;
        }

        /// <summary>
        /// Stores the new type only; the barcode image is not regenerated here.
        /// </summary>
        private void OnBarcodeTypeChangedInternal(string selectedType)
        {
            if (_viewModel.ActiveBarcodeObject != null)
                _viewModel.ActiveBarcodeObject.BarcodeType = selectedType;
        }

        /// <summary>
        /// The sender alone decides the mode: DataToggleBtn means data source, and any other sender
        /// counts as manual entry.
        /// </summary>
        private void OnBarcodeDataSourceToggled(object sender, EventArgs e)
        {
            bool isDataSource = sender == DataToggleBtn;
            _viewModel.IsBarcodeDataSource = isDataSource;

            if (isDataSource)
            {
                SetActiveButton(DataToggleBtn);
                SetInactiveButton(ManualToggleBtn);
            }
            else
            {
                SetActiveButton(ManualToggleBtn);
                SetInactiveButton(DataToggleBtn);
            }

            DataBarcodePanel.IsVisible = isDataSource;
            ManualBarcodePanel.IsVisible = !isDataSource;
            
            // Only manual mode reloads the entry, so the editor shows the object's current data.
            // With no active object it shows an empty string.
            if (!isDataSource)
            {
                BarcodeDataEntry.Text = _viewModel.ActiveBarcodeObject?.BarcodeData ?? "";
            }

            if (_viewModel.ActiveBarcodeObject != null)
                _viewModel.ActiveBarcodeObject.IsBarcodeDataSource = isDataSource;

            // The main page rebuilds its primary settings view after every toggle, whether or not
            // an active object exists.
            _mainPage.RefreshPrimarySettingsView();
        }

        /// <summary>
        /// Typing is copied only during manual editing. A null text is stored as "" and counted as
        /// 0 characters.
        /// </summary>
        private void OnBarcodeDataEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isManualEditing && _viewModel.ActiveBarcodeObject != null)
            {
                _viewModel.ActiveBarcodeObject.BarcodeData = BarcodeDataEntry.Text ?? "";
                BarcodeCharCountLabel.Text = (BarcodeDataEntry.Text?.Length ?? 0).ToString();
            }
        }

        /// <summary>
        /// Hands off to the view model's ChangeFileCommand with no parameter.
        /// </summary>
        private async void OnChangeFileClicked(object sender, EventArgs e)
        {
            _viewModel.ChangeFileCommand.Execute(null);
        }

        /// <summary>
        /// Rebuilds the column picker from the current headers and selects the first one. With null
        /// or empty headers it changes nothing, so the section keeps its previous visibility.
        /// </summary>
        private void ShowColumnSelector()
        {
            if (_viewModel.ImportedDataHeaders != null && _viewModel.ImportedDataHeaders.Count > 0)
            {
                ColumnSelectorSection.IsVisible = true;
                columnPickerContainer.IsVisible = true;
                ColumnPicker.Items.Clear();
                foreach (var header in _viewModel.ImportedDataHeaders)
                {
                    ColumnPicker.Items.Add(header);
                }
                if (_viewModel.ImportedDataHeaders.Count > 0)
                    ColumnPicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The clicked button's CommandParameter string becomes the view model's module size, and
        /// the three size buttons are reset before the clicked one is highlighted. The image is not
        /// regenerated here.
        /// </summary>
        private void OnBarcodeSizeButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button button && button.CommandParameter is string sizeParam)
            {
                SetInactiveButton(BarcodeSizeSmallButton);
                SetInactiveButton(BarcodeSizeMediumButton);
                SetInactiveButton(BarcodeSizeLargeButton);
                SetActiveButton(button);
                _viewModel.BarcodeModuleSize = sizeParam;
            }
        }

        /// <summary>
        /// A null or unknown module size highlights Medium.
        /// </summary>
        private void UpdateBarcodeSizeButtons()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            SetInactiveButton(BarcodeSizeSmallButton);
            SetInactiveButton(BarcodeSizeMediumButton);
            SetInactiveButton(BarcodeSizeLargeButton);

            switch (_viewModel.ActiveBarcodeObject.BarcodeModuleSize)
            {
                case "Small":
                    SetActiveButton(BarcodeSizeSmallButton);
                    break;
                case "Large":
                    SetActiveButton(BarcodeSizeLargeButton);
                    break;
                case "Medium":
                default:
                    SetActiveButton(BarcodeSizeMediumButton);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds BarcodeOptions from the active object on every call, so each render reflects
        /// all of the object's current settings. Handlers that set only view-model properties rely
        /// on those values reaching the object before this runs.
        /// </summary>
        private void ApplyBarcodeSize()
        {
            var barcodeObject = _viewModel.ActiveBarcodeObject;
            if (barcodeObject == null) return;

            var barcodeOptions = new BarcodeOptions(barcodeObject.IsTextBold, barcodeObject.IsTextItalic, barcodeObject.IsTextUnderline);
            barcodeOptions.TextColor = barcodeObject.TextColor;
            barcodeOptions.TextPosition = barcodeObject.BarcodeTextPosition;
            barcodeOptions.TextAlignment = barcodeObject.BarcodeTextAlignment;
            barcodeOptions.TextRotation = barcodeObject.BarcodeTextRotation;
            barcodeOptions.TextFontSize = barcodeObject.BarcodeTextFontSize;
            barcodeOptions.TextFontFamily = barcodeObject.TextFontFamily;
            barcodeOptions.ShmTextSize = barcodeObject.TextSize;
            barcodeOptions.BarcodeType = barcodeObject.BarcodeType;
            barcodeOptions.LetterSpacing = barcodeObject.LetterSpacing;
            barcodeOptions.ShowTextBarcode = barcodeObject.ShowTextBarcode;

            string baseData = barcodeObject.IsBarcodeDataSource ? barcodeObject.BarcodeData : barcodeObject.BarcodeData;
            // Maps the module size name to the object's fixed dimensions. Any other value,
            // including null, uses the Small dimensions.
            var (width, height) = barcodeObject.BarcodeModuleSize switch
            {
                "Small" => (BarcodeLabelObject.SmallBarcodeWidth, BarcodeLabelObject.SmallBarcodeHeight),
                "Medium" => (BarcodeLabelObject.MediumBarcodeWidth, BarcodeLabelObject.MediumBarcodeHeight),
                "Large" => (BarcodeLabelObject.LargeBarcodeWidth, BarcodeLabelObject.LargeBarcodeHeight),
                _ => (BarcodeLabelObject.SmallBarcodeWidth, BarcodeLabelObject.SmallBarcodeHeight)
            };

            // The stored text color and text size are passed both inside the options and as
            // separate arguments.
            var barcodeImage = _barcodeService?.GenerateBarcodeImage(
                baseData, 
                width, 
                height, 
                barcodeOptions, 
                barcodeObject.TextColor, 
                barcodeObject.TextSize
            );
            
            // Stored even when null, then the main page redraws so the canvas shows the new image.
            barcodeObject.BarcodeImage = barcodeImage;

            _mainPage.RefreshCanvas();
        }

        /// <summary>
        /// The name is parsed case-sensitively, and a name that does not parse is ignored. This
        /// group writes the same BarcodeTextAlignment property as the text-alignment buttons, so
        /// either group changes both.
        /// </summary>
        private void OnBarcodeAlignmentButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button button && button.CommandParameter is string alignmentName)
            {
                if (Enum.TryParse<BarcodeTextAlignment>(alignmentName, out var alignment))
                {
                    if (_viewModel.ActiveBarcodeObject != null)
                        _viewModel.ActiveBarcodeObject.BarcodeTextAlignment = alignment;

                    ApplyBarcodeAlignment();
                }
            }
        }

        /// <summary>
        /// Re-highlights the barcode alignment buttons from the object, then re-renders.
        /// </summary>
        private void ApplyBarcodeAlignment()
        {
            UpdateBarcodeAlignmentButtons();
            ApplyBarcodeSize();
        }

        /// <summary>
        /// Each button is active exactly when the stored alignment equals its value, so at most one
        /// is lit. With no match, none is lit.
        /// </summary>
        private void UpdateBarcodeAlignmentButtons()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;

            UpdateAlignmentButton(BarcodeAlignLeftButton, _viewModel.ActiveBarcodeObject.BarcodeTextAlignment == BarcodeTextAlignment.Left);
            UpdateAlignmentButton(BarcodeAlignCenterButton, _viewModel.ActiveBarcodeObject.BarcodeTextAlignment == BarcodeTextAlignment.Center);
            UpdateAlignmentButton(BarcodeAlignRightButton, _viewModel.ActiveBarcodeObject.BarcodeTextAlignment == BarcodeTextAlignment.Right);
        }

        private void UpdateAlignmentButton(Button button, bool isActive)
        {
            if (isActive)
            {
                SetActiveButton(button);
            }
            else
            {
                SetInactiveButton(button);
            }
        }

        /// <summary>
        /// Only moves the visual thumb. The show-text setting itself is not written here.
        /// </summary>
        private void OnToggleThumbToggled(object sender, ToggledEventArgs e)
        {
            ToggleThumb.TranslationX = e.Value ? 20 : 0;
        }

        /// <summary>
        /// Stores the clicked button's position string in the view model and re-renders. Unlike
        /// UpdateTextPositionButtons, it does not check whether text is shown.
        /// </summary>
        private void OnBarcodeTextPositionButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button button && button.CommandParameter is string value)
            {
                ResetTextPositionButtons();
                SetActiveButton(button);
                _viewModel.BarcodeTextPosition = value;
                ApplyBarcodeSize();
            }
        }

        private void ResetTextPositionButtons()
        {
            SetInactiveTextPositionButton(BarcodeTextAboveButton);
            SetInactiveTextPositionButton(BarcodeTextBelowButton);
        }

        private void SetInactiveTextPositionButton(Button button)
        {
            SetInactiveButton(button);
        }

        /// <summary>
        /// Writes the font to the view model, then re-renders from the active object.
        /// </summary>
        private void OnBarcodeTextFontChangedInternal(string font)
        {
            _viewModel.TextFontFamily = font;
            ApplyBarcodeSize();
        }

        /// <summary>
        /// One size value is stored twice, as both TextSize and BarcodeTextFontSize, so each
        /// consumer in ApplyBarcodeSize sees the same number.
        /// </summary>
        private void OnBarcodeTextSizeChangedInternal(string sizeStr, double size)
        {
            _viewModel.TextSize = size;
            _viewModel.BarcodeTextFontSize = size;
            ApplyBarcodeSize();
        }

        /// <summary>
        /// Flips one view-model flag chosen by the button's CommandParameter, starting from the
        /// values read just before. An unknown or missing parameter returns without redrawing or
        /// re-rendering.
        /// </summary>
        private void OnBarcodeTextStyleButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button button)
            {
                string style = button.CommandParameter?.ToString() ?? "";
                bool isBold = _viewModel.IsTextBold;
                bool isItalic = _viewModel.IsTextItalic;
                bool isUnderline = _viewModel.IsTextUnderline;

                switch (style)
                {
                    case "Bold":
                        _viewModel.IsTextBold = !isBold;
                        break;
                    case "Italic":
                        _viewModel.IsTextItalic = !isItalic;
                        break;
                    case "Underline":
                        _viewModel.IsTextUnderline = !isUnderline;
                        break;
                    default:
                        return;
                }

                // The redraw reads the active object's flags, so the highlight changes only if the
                // view model carries the toggle through to that object.
                UpdateTextStyleButtons();
                ApplyBarcodeSize();
            }
        }

        /// <summary>
        /// The label updates even with no active object, and every slider value change triggers a
        /// full re-render.
        /// </summary>
        private void OnBarcodeLetterSpacingChanged(object sender, ValueChangedEventArgs e)
        {
            LetterSpacingLabel.Text = $"{e.NewValue:F1}";
            
            if (_viewModel.ActiveBarcodeObject != null)
                _viewModel.ActiveBarcodeObject.LetterSpacing = e.NewValue;

            ApplyBarcodeSize();
        }

        /// <summary>
        /// Shares BarcodeTextAlignment with the barcode-alignment group, but resets only the
        /// text-alignment buttons, so the barcode-alignment highlights are not refreshed here.
        /// </summary>
        private void OnBarcodeTextAlignmentButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button button && button.CommandParameter is string alignmentName)
            {
                if (Enum.TryParse<BarcodeTextAlignment>(alignmentName, out var alignment))
                {
                    if (_viewModel.ActiveBarcodeObject != null)
                        _viewModel.ActiveBarcodeObject.BarcodeTextAlignment = alignment;

                    ResetTextAlignmentButtons();
                    SetActiveButton(button);
                    ApplyBarcodeSize();
                }
            }
        }

        private void ResetTextAlignmentButtons()
        {
            SetInactiveTextAlignmentButton(BarcodeTextAlignLeftButton);
            SetInactiveTextAlignmentButton(BarcodeTextAlignCenterButton);
            SetInactiveTextAlignmentButton(BarcodeTextAlignRightButton);
        }

        private void SetInactiveTextAlignmentButton(Button button)
        {
            SetInactiveButton(button);
        }

        /// <summary>
        /// Stores the color name in the view model, then re-renders.
        /// </summary>
        private void OnBarcodeTextColorChangedInternal(string colorName)
        {
            _viewModel.TextColor = colorName;
            ApplyBarcodeSize();
        }

        /// <summary>
        /// Looks up the column by exact header text, and marks manual entry in the view model
        /// before checking whether the header was found.
        /// </summary>
        private void OnColumnChangedInternal(string selectedCol)
        {
            if (_viewModel.ImportedDataHeaders == null)
                return;

            int idx = _viewModel.ImportedDataHeaders.IndexOf(selectedCol);
            _viewModel.IsManualBarcodeEntry = true;
            // A header not in the list (index -1) leaves the stored column, data and image
            // unchanged.
            if (idx >= 0)
            {
                if (_viewModel.ActiveBarcodeObject != null)
                    _viewModel.ActiveBarcodeObject.SelectedDataColumnIndex = idx;

                // Without imported rows the column index is saved but no first-row value is loaded
                // and nothing is re-rendered.
                if (_viewModel.ImportedData != null && _viewModel.ImportedData.Count > 0 && _viewModel.ActiveBarcodeObject != null)
                {
                    var firstRow = _viewModel.ImportedData[0];
                    _viewModel.ActiveBarcodeObject.BarcodeData = firstRow.TryGetValue(selectedCol, out string colValue) ? colValue : "";
                    ApplyBarcodeSize();
                }
            }
        }

        /// <summary>
        /// Same parse-then-apply pattern as the alignment buttons. Rotation names that do not parse
        /// case-sensitively into BarcodeTextRotation are ignored.
        /// </summary>
        private void OnBarcodeRotationButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button button && button.CommandParameter is string rotationName)
            {
                if (Enum.TryParse<BarcodeTextRotation>(rotationName, out var rotation))
                {
                    if (_viewModel.ActiveBarcodeObject != null)
                        _viewModel.ActiveBarcodeObject.BarcodeTextRotation = rotation;

                    ApplyBarcodeRotation();
                }
            }
        }

        /// <summary>
        /// Redraws the rotation highlights from the object, then re-renders.
        /// </summary>
        private void ApplyBarcodeRotation()
        {
            UpdateRotationButtons();
            ApplyBarcodeSize();
        }

        private void ResetRotationButtons()
        {
            SetInactiveRotationButton(BarcodeRotation0Button);
            SetInactiveRotationButton(BarcodeRotation90Button);
            SetInactiveRotationButton(BarcodeRotation180Button);
            SetInactiveRotationButton(BarcodeRotation270Button);
        }

        private void SetInactiveRotationButton(Button button)
        {
            SetInactiveButton(button);
        }

        /// <summary>
        /// Null-tolerant so optional XAML buttons can be passed. It applies the fixed highlight
        /// colors with white text.
        /// </summary>
        private void SetActiveButton(Button button)
        {
            if (button == null) return;
            
            button.BackgroundColor = Color.FromArgb("#4CAF50");
            button.BorderColor = Color.FromArgb("#2E7D32");
            button.TextColor = Colors.White;
        }

        /// <summary>
        /// Counterpart of SetActiveButton. Every reset helper in this class ends up here.
        /// </summary>
        private void SetInactiveButton(Button button)
        {
            if (button == null) return;
            
            button.BackgroundColor = Color.FromArgb("#2C3034");
            button.BorderColor = Color.FromArgb("#5C636A");
            button.TextColor = Colors.White;
        }

        /// <summary>
        /// Public entry point for loading the active object into the panel; it does nothing without
        /// an active object. Settings are restored before imported data, so the column preview can
        /// still replace BarcodeData afterwards.
        /// </summary>
        public void RefreshSettings()
        {
            if (_viewModel.ActiveBarcodeObject == null) return;
            
            RestoreBarcodeSettings(_viewModel.ActiveBarcodeObject);
            RestoreImportedData(_viewModel.ActiveBarcodeObject);
        }

        private void OnBarcodeDataEntryUnfocused(object sender, FocusEventArgs e)
        {
            UnfocusBarcodeManualEditor();
        }

        /// <summary>
        /// Ends manual editing, then commits and re-renders only non-empty text, so an emptied
        /// entry leaves the previous BarcodeData in place.
        /// </summary>
        private void UnfocusBarcodeManualEditor()
        {
            _isManualEditing = false;
            
            if (_viewModel.ActiveBarcodeObject != null && !string.IsNullOrEmpty(BarcodeDataEntry.Text))
            {
                _viewModel.ActiveBarcodeObject.BarcodeData = BarcodeDataEntry.Text;
                ApplyBarcodeSize();
            }
        }

        public void Cleanup()
        {
        }
    }
}
