/*
 * Settings panel that edits the barcode object currently selected on the main page. The
 * three-argument constructor stores a view model, the main page and a barcode service, then
 * LoadContent fills the pickers and highlights the option buttons while _isInitializingState is
 * true. User handlers write to the view model, to the selected BarcodeLabelObject, or to both, and
 * most forward a key and string value through _mainPage.UpdatePropertyChange. Importing a data
 * file parses headers and rows through the service and stores them on the selected object. The
 * object is fetched again through GetSelectedObject on each call rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using Microsoft.Maui.Storage;

namespace JalveDex.Views
{
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("maccatalyst15.0")]
    public partial class BarcodeSettingsView : ContentView
    {
        /// <summary>
        /// Shared state behind the panel; null when the parameterless constructor is used, which
        /// turns every method guarded on _viewModel into a no-op.
        /// </summary>
        private MainViewModel? _viewModel;
        /// <summary>
        /// Source of the selected object and receiver of every property change this panel emits.
        /// </summary>
        private MainPage? _mainPage;
        private IBarcodeGeneratorService? _barcodeService;
        /// <summary>
        /// True only while LoadContent runs, so change handlers raised by filling the pickers do
        /// not push values back to the main page.
        /// </summary>
        private bool _isInitializingState = false;

        /// <summary>
        /// Builds only the XAML controls; LoadContent is not called and all three collaborators
        /// stay null.
        /// </summary>
        public BarcodeSettingsView() => InitializeComponent();

        public BarcodeSettingsView(MainViewModel viewModel, MainPage mainPage, IBarcodeGeneratorService barcodeService) : this()
        {
            _viewModel = viewModel;
            _mainPage = mainPage;
            _barcodeService = barcodeService;
            
            // Runs last so the pickers and buttons reflect the collaborators just stored.
            LoadContent();
        }

        /// <summary>
        /// Fills every control from the view model and the selected object; the initialising flag
        /// brackets the whole sequence.
        /// </summary>
        private void LoadContent()
        {
            if (_viewModel == null) return;

            // Setting ItemsSource and SelectedItem below can raise change handlers, which check
            // this flag before posting changes.
            _isInitializingState = true;

            // With no service, the type list is empty rather than null.
            _viewModel.BarcodeTypes = _barcodeService?.GetSupportedBarcodeTypes() ?? new List<string>();

            SetBarcodeTypePicker();
            
            // Column data is restored only when the selected object already holds imported rows.
            var barcodeObj = _mainPage?.GetSelectedObject() as BarcodeLabelObject;
            if (barcodeObj != null && barcodeObj.ImportedData.Count > 0)
            {
                RestoreImportedData(barcodeObj);
            }
            else
            {
                if (ColumnPicker != null) ColumnPicker.SelectedItem = "Select Column";
            }

            SetTextFontPicker();
            SetTextSizePicker();
            SetTextColorPicker();
            // Runs after the pickers so the button highlights and slider reflect the final view
            // model and object state.
            InitializeDefaultStates();
            
            _isInitializingState = false;
        }

        /// <summary>
        /// Paints every button group from the view model, then lets RestoreBarcodeSettings
        /// overwrite several view model values from the object.
        /// </summary>
        private void InitializeDefaultStates()
        {
            if (_viewModel == null) return;
            UpdateTextStyleButtons();
            UpdateTextPositionButtons();
            UpdateTextAlignmentButtons();
            UpdateRotationButtons();
            UpdateBarcodeSizeButtons();
            UpdateBarcodeAlignmentButtons();
            // With no barcode selected, a new BarcodeLabelObject supplies that type's default
            // values.
            RestoreBarcodeSettings(_mainPage?.GetSelectedObject() as BarcodeLabelObject ?? new BarcodeLabelObject());
        }

        /// <summary>
        /// Selects the picker entry for the object's barcode type, falling back to "CODE128" when
        /// no barcode is selected.
        /// </summary>
        private void SetBarcodeTypePicker()
        {
            if (_viewModel == null) return;
            if (BarcodeTypePicker != null)
            {
                BarcodeTypePicker.ItemsSource = _viewModel.BarcodeTypes;
                
                var barcodeObj = _mainPage?.GetSelectedObject() as BarcodeLabelObject;
                string barcodeType = barcodeObj?.BarcodeType ?? "CODE128";
                // A null service gives index 0.
                int index = _barcodeService?.GetBarcodeTypeIndex(barcodeType) ?? 0;
                // A negative index, meaning the type was not found, falls back to the first entry.
                BarcodeTypePicker.SelectedIndex = index >= 0 ? index : 0;
            }
        }

        /// <summary>
        /// Selects the view model's current font; if the picker ends up without a selection, the
        /// first font is used.
        /// </summary>
        private void SetTextFontPicker()
        {
            if (_viewModel == null) return;
            if (BarcodeTextFontPicker != null)
            {
                BarcodeTextFontPicker.ItemsSource = _viewModel.BarcodeTextFonts;
                BarcodeTextFontPicker.SelectedItem = _viewModel.BarcodeTextFont;
                if (BarcodeTextFontPicker.SelectedItem == null)
                    BarcodeTextFontPicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same pattern as the font picker, applied to text sizes.
        /// </summary>
        private void SetTextSizePicker()
        {
            if (_viewModel == null) return;
            if (BarcodeTextSizePicker != null)
            {
                BarcodeTextSizePicker.ItemsSource = _viewModel.BarcodeTextSizes;
                BarcodeTextSizePicker.SelectedItem = _viewModel.BarcodeTextSize;
                if (BarcodeTextSizePicker.SelectedItem == null)
                    BarcodeTextSizePicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same pattern, applied to colour names.
        /// </summary>
        private void SetTextColorPicker()
        {
            if (_viewModel == null) return;
            if (BarcodeTextColorPicker != null)
            {
                BarcodeTextColorPicker.ItemsSource = _viewModel.BarcodeTextColorNames;
                BarcodeTextColorPicker.SelectedItem = _viewModel.BarcodeTextColor;
                if (BarcodeTextColorPicker.SelectedItem == null)
                    BarcodeTextColorPicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Each of the three style flags paints its own button independently, so any combination
        /// can be active.
        /// </summary>
        private void UpdateTextStyleButtons()
        {
            if (_viewModel == null) return;
            if (BarcodeTextBoldButton != null) UpdateStyleButton(BarcodeTextBoldButton, _viewModel.IsBarcodeTextBold);
            if (BarcodeTextItalicButton != null) UpdateStyleButton(BarcodeTextItalicButton, _viewModel.IsBarcodeTextItalic);
            if (BarcodeTextUnderlineButton != null) UpdateStyleButton(BarcodeTextUnderlineButton, _viewModel.IsBarcodeTextUnderline);
        }

        /// <summary>
        /// Shared active/inactive colour pair used across this panel: #2196F3 with white text for
        /// active, #E0E0E0 with black text for inactive.
        /// </summary>
        private void UpdateStyleButton(Button button, bool isActive)
        {
            if (isActive)
            {
                button.BackgroundColor = Color.FromArgb("#2196F3");
                button.TextColor = Colors.White;
            }
            else
            {
                button.BackgroundColor = Color.FromArgb("#E0E0E0");
                button.TextColor = Colors.Black;
            }
        }

        /// <summary>
        /// Any position other than Above highlights the Below button.
        /// </summary>
        private void UpdateTextPositionButtons()
        {
            if (_viewModel == null) return;
            ResetTextPositionButtons();
            
            if (_viewModel.BarcodeTextPosition == Models.BarcodeTextPosition.Above)
            {
                BarcodeTextAboveButton.BackgroundColor = Color.FromArgb("#2196F3");
                BarcodeTextAboveButton.TextColor = Colors.White;
            }
            else
            {
                BarcodeTextBelowButton.BackgroundColor = Color.FromArgb("#2196F3");
                BarcodeTextBelowButton.TextColor = Colors.White;
            }
        }

        /// <summary>
        /// All three buttons are reset first; an alignment matching no case leaves all of them
        /// inactive.
        /// </summary>
        private void UpdateTextAlignmentButtons()
        {
            if (_viewModel == null) return;
            ResetTextAlignmentButtons();
            
            switch (_viewModel.BarcodeTextAlignment)
            {
                case HorizontalAlignment.Start:
                    BarcodeTextAlignLeftButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeTextAlignLeftButton.TextColor = Colors.White;
                    break;
                case HorizontalAlignment.Center:
                    BarcodeTextAlignCenterButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeTextAlignCenterButton.TextColor = Colors.White;
                    break;
                case HorizontalAlignment.End:
                    BarcodeTextAlignRightButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeTextAlignRightButton.TextColor = Colors.White;
                    break;
            }
        }

        /// <summary>
        /// Reset, then highlight the single rotation matching the view model; an unmatched value
        /// leaves none highlighted.
        /// </summary>
        private void UpdateRotationButtons()
        {
            if (_viewModel == null) return;
            ResetRotationButtons();
            
            switch (_viewModel.BarcodeRotation)
            {
                case BarcodeRotation.Rotate0:
                    BarcodeRotation0Button.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeRotation0Button.TextColor = Colors.White;
                    break;
                case BarcodeRotation.Rotate90:
                    BarcodeRotation90Button.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeRotation90Button.TextColor = Colors.White;
                    break;
                case BarcodeRotation.Rotate180:
                    BarcodeRotation180Button.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeRotation180Button.TextColor = Colors.White;
                    break;
                case BarcodeRotation.Rotate270:
                    BarcodeRotation270Button.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeRotation270Button.TextColor = Colors.White;
                    break;
            }
        }

        /// <summary>
        /// Points the column picker at the object's headers and reselects its stored column, or the
        /// first header if nothing is stored and nothing is selected.
        /// </summary>
        private void RestoreImportedData(BarcodeLabelObject barcodeObj)
        {
            if (ColumnPicker != null)
            {
                ColumnPicker.ItemsSource = barcodeObj.ImportedHeaders;
                if (!string.IsNullOrEmpty(barcodeObj.SelectedColumn))
                {
                    ColumnPicker.SelectedItem = barcodeObj.SelectedColumn;
                }
                else if (barcodeObj.ImportedHeaders.Count > 0)
                {
                    // Keeps any existing picker selection rather than forcing the first header.
                    if (ColumnPicker.SelectedIndex == -1)
                    {
                        ColumnPicker.SelectedIndex = 0;
                    }
                }
            }
            // Runs even when the picker is absent, since the preview reads only the object.
            UpdatePreviewForFirstRow();
        }

        /// <summary>
        /// Shows the first imported row on the canvas by copying its value for the selected column
        /// into BarcodeData. For example, with first row {"SKU":"A1","Name":"Pen"} and
        /// SelectedColumn "SKU", BarcodeData becomes "A1".
        /// </summary>
        private void UpdatePreviewForFirstRow()
        {
            try
            {
                if (_mainPage?.GetSelectedObject() is not BarcodeLabelObject barcodeObj) return;
                // No rows or no chosen column means there is nothing to preview.
                if (barcodeObj.ImportedData.Count == 0 || string.IsNullOrEmpty(barcodeObj.SelectedColumn)) return;
                
                var firstRow = barcodeObj.ImportedData[0];
                
                // A column missing from the first row leaves BarcodeData unchanged, but the canvas
                // is still refreshed.
                if (firstRow.ContainsKey(barcodeObj.SelectedColumn))
                {
                    barcodeObj.BarcodeData = firstRow[barcodeObj.SelectedColumn];
                }
                
                _mainPage?.RefreshCanvas();
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output; the panel carries on.
                System.Diagnostics.Debug.WriteLine($"UpdatePreviewForFirstRow failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the object's barcode settings into the view model and onto the controls.
        /// </summary>
        private void RestoreBarcodeSettings(BarcodeLabelObject barcodeObj)
        {
            if (barcodeObj.UseBarcodeText)
            {
                ShowTextBarcodeLabel.Text = "Show text barcode";
                // The text options panel is visible exactly when the object uses barcode text.
                BarcodeTextOptionsPanel.IsVisible = true;
            }
            else
            {
                ShowTextBarcodeLabel.Text = "Show text barcode";
                BarcodeTextOptionsPanel.IsVisible = false;
            }

            // The view model is only overwritten when it exists; slider and button colours below
            // are still set from the object.
            if (_viewModel != null)
            {
                _viewModel.BarcodeTextRotation = barcodeObj.BarcodeTextRotation;
                _viewModel.ColumnName = barcodeObj.ColumnName ?? "";
                _viewModel.ColumnJustification = barcodeObj.ColumnJustification;
                _viewModel.Symbology = barcodeObj.Symbology;
                // The size and alignment groups show the object's values, one button each
                _viewModel.BarcodeSize = barcodeObj.BarcodeSize;
                _viewModel.BarcodeAlignment = barcodeObj.BarcodeAlignment;
                UpdateBarcodeSizeButtons();
                UpdateBarcodeAlignmentButtons();
            }

            // The slider and its label both show the object's spacing, for example 1.5 shows as
            // "1.5".
            if (BarcodeLetterSpacingSlider != null)
            {
                BarcodeLetterSpacingSlider.Value = barcodeObj.LetterSpacing;
            }
            if (BarcodeLetterSpacingValueLabel != null)
            {
                BarcodeLetterSpacingValueLabel.Text = barcodeObj.LetterSpacing.ToString();
            }
            
            // Only the matching button is painted here; the others keep whatever the update calls
            // above gave them.
            switch (barcodeObj.BarcodeSize)
            {
                case BarcodeSize.Small:
                    BarcodeSizeSmallButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeSizeSmallButton.TextColor = Colors.White;
                    break;
                case BarcodeSize.Medium:
                    BarcodeSizeMediumButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeSizeMediumButton.TextColor = Colors.White;
                    break;
                case BarcodeSize.Large:
                    BarcodeSizeLargeButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeSizeLargeButton.TextColor = Colors.White;
                    break;
            }
            
            // Same single-button highlight for the object's alignment.
            switch (barcodeObj.BarcodeAlignment)
            {
                case HorizontalAlignment.Start:
                    BarcodeAlignLeftButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeAlignLeftButton.TextColor = Colors.White;
                    break;
                case HorizontalAlignment.Center:
                    BarcodeAlignCenterButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeAlignCenterButton.TextColor = Colors.White;
                    break;
                case HorizontalAlignment.End:
                    BarcodeAlignRightButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeAlignRightButton.TextColor = Colors.White;
                    break;
            }
        }

        /// <summary>
        /// Writes the picker's current column into the selected object; nothing happens without a
        /// picker selection.
        /// </summary>
        private void SaveImportedData()
        {
            if (ColumnPicker?.SelectedItem == null) return;
            
            var barcodeObj = _mainPage?.GetSelectedObject() as BarcodeLabelObject;
            if (barcodeObj != null)
            {
                // A null ToString result is stored as an empty string.
                barcodeObj.SelectedColumn = ColumnPicker.SelectedItem.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Posts a type change only outside initialisation, so filling the type picker does not
        /// echo back to the main page.
        /// </summary>
        private void OnBarcodeTypeChangedInternal(string selectedType)
        {
            if (!_isInitializingState)
            {
                _mainPage?.UpdatePropertyChange("barcode-type", selectedType);
            }
        }

        /// <summary>
        /// Switches between manual entry and imported data. Any sender other than ManualToggleBtn
        /// counts as the data button. Only UseData on the object changes; no property change is
        /// posted.
        /// </summary>
        private void OnBarcodeDataSourceToggled(object? sender, EventArgs e)
        {
            if (sender == ManualToggleBtn)
            {
                ManualToggleBtn.BackgroundColor = Color.FromArgb("#2196F3");
                ManualToggleBtn.TextColor = Colors.White;
                DataToggleBtn.BackgroundColor = Color.FromArgb("#E0E0E0");
                DataToggleBtn.TextColor = Colors.Black;
                
                ManualBarcodePanel.IsVisible = true;
                DataBarcodePanel.IsVisible = false;
                
                if (_mainPage?.GetSelectedObject() is BarcodeLabelObject barcodeObj)
                {
                    barcodeObj.UseData = false;
                }
            }
            else
            {
                DataToggleBtn.BackgroundColor = Color.FromArgb("#2196F3");
                DataToggleBtn.TextColor = Colors.White;
                ManualToggleBtn.BackgroundColor = Color.FromArgb("#E0E0E0");
                ManualToggleBtn.TextColor = Colors.Black;
                
                ManualBarcodePanel.IsVisible = false;
                DataBarcodePanel.IsVisible = true;
                
                if (_mainPage?.GetSelectedObject() is BarcodeLabelObject barcodeObj)
                {
                    barcodeObj.UseData = true;
                }
            }
        }

        /// <summary>
        /// Typing in the manual field switches the object back to manual data, except during
        /// initialisation; the new text is posted in either case.
        /// </summary>
        private void OnBarcodeDataEntryTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (!_isInitializingState && _mainPage?.GetSelectedObject() is BarcodeLabelObject barcodeObj)
            {
                barcodeObj.UseData = false;
            }
            _mainPage?.UpdatePropertyChange("barcode-data", e.NewTextValue);
        }

        /// <summary>
        /// Imports a data file through the platform picker; as an async void handler, its errors
        /// are caught here and shown as an alert.
        /// </summary>
        private async void OnChangeFileClicked(object? sender, EventArgs e)
        {
            try
            {
                // iOS and macOS filter by uniform type identifiers, while Android and Windows
                // filter by file extension.
                var customFileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.iOS, new[] { "public.text", "public.comma-separated-values-text", "com.microsoft.excel.xlsx" } },
                    { DevicePlatform.Android, new[] { ".txt", ".csv", ".xlsx" } },
                    { DevicePlatform.WinUI, new[] { ".txt", ".csv", ".xlsx" } },
                    { DevicePlatform.macOS, new[] { "public.text", "public.comma-separated-values-text", "com.microsoft.excel.xlsx" } }
                });

                var options = new PickOptions
                {
                    PickerTitle = "Select data file",
                    FileTypes = customFileType
                };

                var result = await FilePicker.PickAsync(options);
                // A null result, such as a cancelled picker, ends the import with nothing changed.
                if (result != null)
                {
                    // The file is read twice, once for headers and once for rows; a null result
                    // from either becomes an empty list.
                    var headers = await _barcodeService?.ParseFileHeadersAsync(result.FullPath) ?? new List<string>();
                    var data = await _barcodeService?.ParseFileDataAsync(result.FullPath) ?? new List<Dictionary<string, string>>();
                    
                    // A file without headers is rejected before the selected object is touched.
                    if (headers.Count == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert("Empty File", "The selected file contains no data or is empty.", "OK");
                        return;
                    }

                    if (_mainPage?.GetSelectedObject() is BarcodeLabelObject barcodeObj)
                    {
                        // The parsed headers and rows replace any earlier import on the object.
                        barcodeObj.ImportedHeaders = headers;
                        barcodeObj.ImportedData = data;
                        // The column of the earlier file is chosen again for the new one
                        barcodeObj.SelectedColumn = string.Empty;
                    }

                    if (ColumnPicker != null)
                    {
                        ColumnPicker.ItemsSource = headers;
                        // Clearing the selection makes SaveImportedData return early and leaves
                        // SelectedColumn empty, so UpdatePreviewForFirstRow also returns early
                        // until a column is picked.
                        ColumnPicker.SelectedItem = null;
                    }
                    SaveImportedData();
                    UpdatePreviewForFirstRow();
                    // Switches the panel from the data-source prompt to the column chooser.
                    ShowColumnSelector();
                }
            }
            catch (Exception fileEx)
            {
                await Application.Current.MainPage.DisplayAlert("File Error", $"Could not read the selected file: {fileEx.Message}. Please ensure it is a valid CSV, TSV, or XLSX file.", "OK");
            }
        }

        /// <summary>
        /// Hides the data-source header and panel and shows the column chooser, its preview and the
        /// change-file button.
        /// </summary>
        private void ShowColumnSelector()
        {
            DataSourceHeaderLabel.IsVisible = false;
            DataBarcodePanel.IsVisible = false;
            ColumnSelectorSection.IsVisible = true;
            SelectColumnLabel.IsVisible = true;
            columnPickerContainer.IsVisible = true;
            DataPreviewLabel.IsVisible = true;
            ChangeFileButton.IsVisible = true;
        }

        /// <summary>
        /// Sets the view model size from the clicked button, repaints the group and posts the
        /// change; an unknown sender keeps the old size but is still repainted and posted.
        /// </summary>
        private void OnBarcodeSizeButtonClicked(object? sender, EventArgs e)
        {
            if (_viewModel == null) return;
            if (sender == BarcodeSizeSmallButton)
                _viewModel.BarcodeSize = BarcodeSize.Small;
            else if (sender == BarcodeSizeMediumButton)
                _viewModel.BarcodeSize = BarcodeSize.Medium;
            else if (sender == BarcodeSizeLargeButton)
                _viewModel.BarcodeSize = BarcodeSize.Large;
            
            UpdateBarcodeSizeButtons();
            ApplyBarcodeSize();
        }

        /// <summary>
        /// Each case paints all three buttons, so no separate reset is needed; an unmatched size
        /// leaves the colours unchanged.
        /// </summary>
        private void UpdateBarcodeSizeButtons()
        {
            if (_viewModel == null) return;
            switch (_viewModel.BarcodeSize)
            {
                case BarcodeSize.Small:
                    BarcodeSizeSmallButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeSizeSmallButton.TextColor = Colors.White;
                    BarcodeSizeMediumButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeSizeMediumButton.TextColor = Colors.Black;
                    BarcodeSizeLargeButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeSizeLargeButton.TextColor = Colors.Black;
                    break;
                case BarcodeSize.Medium:
                    BarcodeSizeSmallButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeSizeSmallButton.TextColor = Colors.Black;
                    BarcodeSizeMediumButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeSizeMediumButton.TextColor = Colors.White;
                    BarcodeSizeLargeButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeSizeLargeButton.TextColor = Colors.Black;
                    break;
                case BarcodeSize.Large:
                    BarcodeSizeSmallButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeSizeSmallButton.TextColor = Colors.Black;
                    BarcodeSizeMediumButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeSizeMediumButton.TextColor = Colors.Black;
                    BarcodeSizeLargeButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeSizeLargeButton.TextColor = Colors.White;
                    break;
            }
        }

        /// <summary>
        /// Posts the enum name, for example "Small"; "Medium" is sent only when there is no view
        /// model.
        /// </summary>
        private void ApplyBarcodeSize()
        {
            _mainPage?.UpdatePropertyChange("barcode-size", _viewModel?.BarcodeSize.ToString() ?? "Medium");
        }

        /// <summary>
        /// Same flow as the size buttons, applied to barcode alignment.
        /// </summary>
        private void OnBarcodeAlignmentButtonClicked(object? sender, EventArgs e)
        {
            if (_viewModel == null) return;
            if (sender == BarcodeAlignLeftButton)
                _viewModel.BarcodeAlignment = HorizontalAlignment.Start;
            else if (sender == BarcodeAlignCenterButton)
                _viewModel.BarcodeAlignment = HorizontalAlignment.Center;
            else if (sender == BarcodeAlignRightButton)
                _viewModel.BarcodeAlignment = HorizontalAlignment.End;
            
            UpdateBarcodeAlignmentButtons();
            ApplyBarcodeAlignment();
        }

        private void ApplyBarcodeAlignment()
        {
            // Sends the HorizontalAlignment name ("Start", "Center" or "End"), unlike the text
            // alignment handler, which maps to Left, Center and Right.
            _mainPage?.UpdatePropertyChange("barcode-alignment", _viewModel?.BarcodeAlignment.ToString() ?? "Center");
        }

        /// <summary>
        /// Paints all three alignment buttons for each case, so exactly one ends up active when the
        /// value matches.
        /// </summary>
        private void UpdateBarcodeAlignmentButtons()
        {
            if (_viewModel == null) return;
            switch (_viewModel.BarcodeAlignment)
            {
                case HorizontalAlignment.Start:
                    BarcodeAlignLeftButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeAlignLeftButton.TextColor = Colors.White;
                    BarcodeAlignCenterButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeAlignCenterButton.TextColor = Colors.Black;
                    BarcodeAlignRightButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeAlignRightButton.TextColor = Colors.Black;
                    break;
                case HorizontalAlignment.Center:
                    BarcodeAlignLeftButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeAlignLeftButton.TextColor = Colors.Black;
                    BarcodeAlignCenterButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeAlignCenterButton.TextColor = Colors.White;
                    BarcodeAlignRightButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeAlignRightButton.TextColor = Colors.Black;
                    break;
                case HorizontalAlignment.End:
                    BarcodeAlignLeftButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeAlignLeftButton.TextColor = Colors.Black;
                    BarcodeAlignCenterButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                    BarcodeAlignCenterButton.TextColor = Colors.Black;
                    BarcodeAlignRightButton.BackgroundColor = Color.FromArgb("#2196F3");
                    BarcodeAlignRightButton.TextColor = Colors.White;
                    break;
            }
        }

        /// <summary>
        /// Sets Background rather than BackgroundColor, using the same colour pair.
        /// </summary>
        private void UpdateAlignmentButton(Button button, bool isActive)
        {
            if (isActive)
            {
                button.Background = Color.FromArgb("#2196F3");
                button.TextColor = Colors.White;
            }
            else
            {
                button.Background = Color.FromArgb("#E0E0E0");
                button.TextColor = Colors.Black;
            }
        }

        /// <summary>
        /// Stores the toggle state on the selected object, shows or hides the text options and
        /// posts lowercase "true" or "false".
        /// </summary>
        private void OnToggleThumbToggled(object? sender, ToggledEventArgs e)
        {
            bool isOn = e.Value;
            var barcodeObj = _mainPage?.GetSelectedObject() as BarcodeLabelObject;
            if (barcodeObj != null)
            {
                barcodeObj.UseBarcodeText = isOn;
            }
            
            if (isOn)
            {
                ShowTextBarcodeLabel.Text = "Show text barcode";
                BarcodeTextOptionsPanel.IsVisible = true;
            }
            else
            {
                ShowTextBarcodeLabel.Text = "Show text barcode";
                BarcodeTextOptionsPanel.IsVisible = false;
            }
            
            _mainPage?.UpdatePropertyChange("use-barcode-text", isOn ? "true" : "false");
        }

        /// <summary>
        /// Any button other than Above means Below. Only the buttons and the main page are updated;
        /// the view model's position is left as it is, and the change is posted even during
        /// initialisation.
        /// </summary>
        private void OnBarcodeTextPositionButtonClicked(object? sender, EventArgs e)
        {
            var clickedButton = sender as Button;
            var position = clickedButton == BarcodeTextAboveButton 
                ? BarcodeTextPosition.Above 
                : BarcodeTextPosition.Below;
            
            ResetTextPositionButtons();
            if (clickedButton != null)
            {
                clickedButton.BackgroundColor = Color.FromArgb("#2196F3");
                clickedButton.TextColor = Colors.White;
            }
            
            _mainPage?.UpdatePropertyChange("barcode-text-position", position == BarcodeTextPosition.Above ? "Above" : "Below");
        }

        /// <summary>
        /// The group is reset only when the Above button exists.
        /// </summary>
        private void ResetTextPositionButtons()
        {
            if (BarcodeTextAboveButton != null)
            {
                SetInactiveTextPositionButton(BarcodeTextBelowButton!);
                SetInactiveTextPositionButton(BarcodeTextAboveButton);
            }
        }

        private void SetInactiveTextPositionButton(Button button)
        {
            if (button != null)
            {
                button.BackgroundColor = Color.FromArgb("#E0E0E0");
                button.TextColor = Colors.Black;
            }
        }

        /// <summary>
        /// A null font is ignored, and nothing is posted during initialisation.
        /// </summary>
        private void OnBarcodeTextFontChangedInternal(string font)
        {
            if (font != null && !_isInitializingState)
            {
                _mainPage?.UpdatePropertyChange("barcode-text-font", font);
            }
        }

        /// <summary>
        /// A positive size is used as given; otherwise the text is parsed, falling back to 12. For
        /// example, ("14", 0) gives 14, ("abc", 0) gives 12 and ("14", 16) keeps 16.
        /// </summary>
        private void OnBarcodeTextSizeChangedInternal(string sizeStr, double size)
        {
            if (sizeStr != null)
            {
                if (size <= 0)
                {
                    size = double.TryParse(sizeStr, out var parsed) ? parsed : 12;
                }
                if (!_isInitializingState)
                {
                    // Posted through double.ToString, so a value of 14 is sent as "14".
                    _mainPage?.UpdatePropertyChange("barcode-text-size", size.ToString());
                }
            }
        }

        /// <summary>
        /// Flips one style flag, repaints all three style buttons and posts the view model's
        /// combined BarcodeTextStyle as a string.
        /// </summary>
        private void OnBarcodeTextStyleButtonClicked(object? sender, EventArgs e)
        {
            if (_viewModel == null) return;
            if (sender == BarcodeTextBoldButton)
                _viewModel.IsBarcodeTextBold = !_viewModel.IsBarcodeTextBold;
            else if (sender == BarcodeTextItalicButton)
                _viewModel.IsBarcodeTextItalic = !_viewModel.IsBarcodeTextItalic;
            else if (sender == BarcodeTextUnderlineButton)
                _viewModel.IsBarcodeTextUnderline = !_viewModel.IsBarcodeTextUnderline;
            
            UpdateTextStyleButtons();
            if (!_isInitializingState)
            {
                _mainPage?.UpdatePropertyChange("barcode-text-style", _viewModel.BarcodeTextStyle.ToString());
            }
        }

        /// <summary>
        /// The view model takes every slider value, but the value is posted only outside
        /// initialisation.
        /// </summary>
        private void OnBarcodeLetterSpacingChanged(object? sender, ValueChangedEventArgs e)
        {
            if (_viewModel == null) return;
            _viewModel.BarcodeLetterSpacing = e.NewValue;
            if (!_isInitializingState)
            {
                _mainPage?.UpdatePropertyChange("barcode-letter-spacing", _viewModel.BarcodeLetterSpacing.ToString());
            }
        }

        /// <summary>
        /// Left and Center are matched explicitly; any other sender, including null, gives End,
        /// which is posted as "Right".
        /// </summary>
        private void OnBarcodeTextAlignmentButtonClicked(object? sender, EventArgs e)
        {
            var clickedButton = sender as Button;
            var alignment = clickedButton == BarcodeTextAlignLeftButton 
                ? HorizontalAlignment.Start 
                : clickedButton == BarcodeTextAlignCenterButton 
                    ? HorizontalAlignment.Center 
                    : HorizontalAlignment.End;
            
            ResetTextAlignmentButtons();
            if (clickedButton != null)
            {
                clickedButton.BackgroundColor = Color.FromArgb("#2196F3");
                clickedButton.TextColor = Colors.White;
            }
            
            _mainPage?.UpdatePropertyChange("barcode-text-alignment", $"{(alignment == HorizontalAlignment.Start ? "Left" : alignment == HorizontalAlignment.Center ? "Center" : "Right")}");
        }

        private void ResetTextAlignmentButtons()
        {
            if (BarcodeTextAlignLeftButton != null)
            {
                SetInactiveTextAlignmentButton(BarcodeTextAlignLeftButton!);
                SetInactiveTextAlignmentButton(BarcodeTextAlignCenterButton!);
                SetInactiveTextAlignmentButton(BarcodeTextAlignRightButton!);
            }
        }

        private void SetInactiveTextAlignmentButton(Button button)
        {
            if (button != null)
            {
                button.BackgroundColor = Color.FromArgb("#E0E0E0");
                button.TextColor = Colors.Black;
            }
        }

        /// <summary>
        /// Stores the colour name on the object and builds a barcode buffer in that colour.
        /// Millimetres are converted to pixels at 96 per inch (96 / 25.4 ≈ 3.7795276), truncated by
        /// the int cast: 50 mm gives 188.97, which becomes 188 pixels.
        /// </summary>
        private void OnBarcodeTextColorChangedInternal(string colorName)
        {
            var barcodeObj = _mainPage?.GetSelectedObject() as BarcodeLabelObject;
            if (barcodeObj != null)
            {
                barcodeObj.BarcodeTextColor = colorName;
                
                var barcodeService = new BarcodeGeneratorService();
                var color = barcodeService.GetBufferColor(colorName);
                
                barcodeService.GenerateBarcodeBuffer(
                    barcodeObj.BarcodeType,
                    barcodeObj.BarcodeData,
                    (int)(barcodeObj.WidthMm * 3.7795276),
                    (int)(barcodeObj.HeightMm * 3.7795276),
                    color
                );
            }
            
            // The object is updated even during initialisation; only the property post and the
            // canvas refresh wait until initialisation is over.
            if (!_isInitializingState)
            {
                _mainPage?.UpdatePropertyChange("barcode-text-color", colorName);
                _mainPage?.RefreshCanvas();
            }
        }

        /// <summary>
        /// Not guarded by the initialising flag: it posts the column, copies the picker selection
        /// into the object and refreshes the first-row preview.
        /// </summary>
        private void OnColumnChangedInternal(string selectedCol)
        {
            _mainPage?.UpdatePropertyChange("barcode-column", selectedCol);
            SaveImportedData();
            UpdatePreviewForFirstRow();
        }

        /// <summary>
        /// Matches buttons from 0 to 180 in turn; any other sender, including null, means
        /// Rotate270.
        /// </summary>
        private void OnBarcodeRotationButtonClicked(object? sender, EventArgs e)
        {
            var clickedButton = sender as Button;
            var rotation = clickedButton == BarcodeRotation0Button 
                ? BarcodeRotation.Rotate0 
                : clickedButton == BarcodeRotation90Button 
                    ? BarcodeRotation.Rotate90 
                    : clickedButton == BarcodeRotation180Button 
                        ? BarcodeRotation.Rotate180 
                        : BarcodeRotation.Rotate270;
            
            ResetRotationButtons();
            if (clickedButton != null)
            {
                clickedButton.BackgroundColor = Color.FromArgb("#2196F3");
                clickedButton.TextColor = Colors.White;
            }
            
            if (_viewModel != null) _viewModel.BarcodeRotation = rotation;
            ApplyBarcodeRotation();
        }

        private void ApplyBarcodeRotation()
        {
            // Posts the enum name, for example "Rotate90"; "0" is sent only when there is no view
            // model.
            _mainPage?.UpdatePropertyChange("barcode-rotation", _viewModel?.BarcodeRotation.ToString() ?? "0");
        }

        /// <summary>
        /// The group is reset only when the 0-degree button exists.
        /// </summary>
        private void ResetRotationButtons()
        {
            if (BarcodeRotation0Button != null)
            {
                SetInactiveRotationButton(BarcodeRotation0Button);
                SetInactiveRotationButton(BarcodeRotation90Button!);
                SetInactiveRotationButton(BarcodeRotation180Button!);
                SetInactiveRotationButton(BarcodeRotation270Button!);
            }
        }

        private void SetInactiveRotationButton(Button button)
        {
            if (button != null)
            {
                button.BackgroundColor = Color.FromArgb("#E0E0E0");
                button.TextColor = Colors.Black;
            }
        }

        private void SetActiveButton(Button button)
        {
            if (button != null)
            {
                button.BackgroundColor = Color.FromArgb("#2196F3");
                button.TextColor = Colors.White;
            }
        }

        private void SetInactiveButton(Button button)
        {
            if (button != null)
            {
                button.BackgroundColor = Color.FromArgb("#E0E0E0");
                button.TextColor = Colors.Black;
            }
        }

        /// <summary>
        /// Resyncs the column picker with the current selection without rebuilding the rest of the
        /// panel; it does nothing when there is no view model, no selected barcode or no picker.
        /// </summary>
        public void RefreshSettings()
        {
            if (_viewModel == null) return;
            var barcodeObj = _mainPage?.GetSelectedObject() as BarcodeLabelObject;
            if (barcodeObj != null && ColumnPicker != null)
            {
                if (barcodeObj.ImportedData.Count > 0)
                {
                    ColumnPicker.SelectedItem = barcodeObj.SelectedColumn;
                }
                else
                {
                    // With no imported rows, the picker falls back to the same placeholder
                    // LoadContent uses.
                    ColumnPicker.SelectedItem = "Select Column";
                }
            }
        }

        /// <summary>
        /// Acts only when the sender is an Editor.
        /// </summary>
        private void OnBarcodeDataEntryUnfocused(object? sender, FocusEventArgs e)
        {
            if (sender is Editor editor)
            {
                editor.Unfocus();
            }
        }
        
        private void UnfocusBarcodeManualEditor()
        {
            if (BarcodeDataEntry != null)
            {
                BarcodeDataEntry.Unfocus();
            }
        }

        /// <summary>
        /// Releases the service's resources and clears the initialising flag.
        /// </summary>
        public void Cleanup()
        {
            _barcodeService?.Cleanup();
            _isInitializingState = false;
        }
    }
}
