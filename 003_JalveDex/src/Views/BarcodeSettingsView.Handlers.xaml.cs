/*
 * Keeps the barcode settings panel and the selected barcode label object in step. UI handlers
 * store each choice in private fields, copy it onto the view model's selected BarcodeLabelObject
 * when one is selected, and then ask the main page to redraw the canvas. Restore methods work the
 * other way, rebuilding those fields and the column picker from a saved object. Imported table
 * data (column headers, all rows, first-row preview) lives in shared fields that the import popup,
 * the column picker and the restore path all read and overwrite. Barcode images are regenerated
 * from the barcode service when the type, data or column changes.
 */
using JalveDex.Models;
using CommunityToolkit.Maui.Extensions;

namespace JalveDex.Views;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
[System.Runtime.Versioning.SupportedOSPlatform("maccatalyst15.0")]
public partial class BarcodeSettingsView : ContentView
{
    /// <summary>
    /// Gives the display name for each barcode type. These exact strings are what
    /// ConvertStringToBarcodeType reads back and what RegenerateBarcodeAsync passes to the barcode
    /// service, so both switches must change together. Any unmatched value falls back to "Code
    /// 128".
    /// </summary>
    private string ConvertBarcodeTypeToString(BarcodeType barcodeType)
    {
        return barcodeType switch
        {
            BarcodeType.Code128 => "Code 128",
            BarcodeType.Code39 => "Code 39",
            BarcodeType.QRCode => "QR Code",
            BarcodeType.EAN13 => "EAN-13",
            BarcodeType.EAN8 => "EAN-8",
            BarcodeType.UPCA => "UPC-A",
            BarcodeType.UPCE => "UPC-E",
            _ => "Code 128"
        };
    }

    // Restore imported data (columns, rows, preview) to child views
    private async void RestoreImportedData(BarcodeLabelObject barcodeObj)
    {
        // A saved object with at least one column takes this branch. With a null or empty column
        // list the fields keep their current values and only the picker is refreshed.
        if (barcodeObj.AvailableColumns != null && barcodeObj.AvailableColumns.Count > 0)
        {
            _availableColumns = barcodeObj.AvailableColumns;
            _allRowsData = barcodeObj.AllRowsData;
            // A missing preview becomes an empty dictionary, so the later ContainsKey checks need
            // no null test.
            _previewData = barcodeObj.PreviewData ?? new Dictionary<string, string>();
            _selectedColumn = barcodeObj.DataSourceColumn;
            // The picker is rebuilt only for objects bound to a data source; otherwise the
            // restored fields wait for the next import or column choice.
            if (barcodeObj.UseDataSource)
            {
                // Queued onto the main thread because it touches the picker and label controls.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    ShowColumnSelector();
                    if (!string.IsNullOrEmpty(_selectedColumn) && _availableColumns != null)
                    {
                        // If the saved column name is no longer among the headers, IndexOf gives
                        // -1 and the first column is picked instead.
                        int idx = _availableColumns.IndexOf(_selectedColumn);
                        if (idx >= 0)
                        {
                            ColumnPicker.SelectedItem = (_availableColumns != null && idx >= 0 && idx < _availableColumns.Count) ? _availableColumns[idx] : null;
                            // For example, a saved column "Sku" with preview value "A-1" and 25
                            // rows shows "A-1 (Preview - Row 1 of 25)".
                            if (_previewData != null && _previewData.ContainsKey(_selectedColumn))
                                DataPreviewLabel.Text = $"{_previewData[_selectedColumn]} (Preview - Row 1 of {_allRowsData?.Count ?? 0})";
                        }
                        else
                        {
                            ColumnPicker.SelectedItem = _availableColumns[0];
                            UpdatePreviewForFirstRow();
                        }
                    }
                });
            }
        }
        else
        {
            // This placeholder text is written last, so it replaces any preview text set by the
            // calls above.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                ShowColumnSelector();
                if (_availableColumns != null && _availableColumns.Count > 0)
                {
                    ColumnPicker.SelectedItem = _availableColumns[0];
                    UpdatePreviewForFirstRow();
                }
                DataPreviewLabel.Text = "Select a column to preview data";
            });
        }
    }
    
    
    // Helper method to update preview for first row
    private void UpdatePreviewForFirstRow()
    {
        // Does nothing when no column is selected or the preview row lacks that column, leaving
        // the label text as it was.
        if (_previewData != null && !string.IsNullOrEmpty(_selectedColumn) && _previewData.ContainsKey(_selectedColumn))
        {
            DataPreviewLabel.Text = $"{_previewData[_selectedColumn]} (Preview - Row 1 of {_allRowsData?.Count ?? 0})";
        }
    }

    // Restore Barcode settings using reverse mapping
    private void RestoreBarcodeSettings(BarcodeLabelObject barcodeObj)
    {
        // Type
        _selectedBarcodeType = ConvertBarcodeTypeToString(barcodeObj.BarcodeType);

        // Size
        if (barcodeObj.Width <= 120 || barcodeObj.Height <= 30)
            _selectedSize = "Small";
        else if (barcodeObj.Width >= 220 || barcodeObj.Height >= 70)
            _selectedSize = "Large";
        else
            _selectedSize = "Medium";

        // Alignment and text
        _selectedBarcodeAlignment = barcodeObj.Alignment;
        // The size name set above is recovered from the dimensions, checking Small first, so
        // 250×25 reads as Small. The presets 120×30, 170×50 and 220×70 from ApplyBarcodeSize map
        // back to Small, Medium and Large.
        _showHumanReadableText = barcodeObj.ShowHumanReadableText;
        // The model stores only a TextBelow flag, so false always restores as "Above".
        _selectedTextPosition = barcodeObj.TextBelow ? "Below" : "Above";
        // A null font family falls back to "Arial".
        _selectedTextFont = barcodeObj.TextFontFamily ?? "Arial";
        // Font size is kept as its string form for the text size control; for example, 12 becomes
        // "12".
        _selectedTextSize = barcodeObj.TextFontSize.ToString();
        _isBold = barcodeObj.TextIsBold;
        _isItalic = barcodeObj.TextIsItalic;
        _isUnderline = barcodeObj.TextIsUnderline;
        _letterSpacing = barcodeObj.TextLetterSpacing;
        // Any alignment other than Left or Right restores as "Center", the same fallback used in
        // OnBarcodeTextAlignmentButtonClicked.
        _selectedTextAlignment = barcodeObj.TextAlignment switch
        {
            TextAlignmentOption.Left => "Left",
            TextAlignmentOption.Right => "Right",
            _ => "Center",
        };
        _selectedTextColor = barcodeObj.TextColor;
        _selectedRotation = (int)barcodeObj.Rotation;

        
    }


    // Save imported data to model
    //saves to model whenever needed
    private void SaveImportedData()
    {
        // Writes the shared import fields back onto the selected object; with no barcode object
        // selected, nothing is saved.
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            barcodeObj.AvailableColumns = _availableColumns;
            barcodeObj.AllRowsData = _allRowsData;
            barcodeObj.PreviewData = _previewData;
        }
    }


    // Event handlers for child views
    private void OnBarcodeTypeChangedInternal(string selectedType)
    {
        // The field is updated even with no selection, so a later regeneration still uses the
        // chosen type.
        _selectedBarcodeType = selectedType;
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            // The model stores the enum, while the field keeps the display string that the barcode
            // service is given.
            barcodeObj.BarcodeType = ConvertStringToBarcodeType(selectedType);
            // Increment zoho analytics
            var analyticsService = JalveDex.MauiProgram.Services?.GetService<JalveDex.Services.ZohoAnalyticsService>();
            analyticsService?.IncrementBarcodeType(barcodeObj.BarcodeType);
        }

        // The task is discarded, so this handler returns without waiting for regeneration.
        _ = RegenerateBarcodeAsync();
    }

    private async Task RegenerateBarcodeAsync()
    {
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        // With no selected barcode or no barcode service, the image is left unchanged.
        if (barcodeObj == null || _barcodeService == null) return;

        var data = barcodeObj.BarcodeData ?? string.Empty;
        // Empty data clears the image instead of keeping one built from earlier data.
        if (string.IsNullOrEmpty(data))
        {
            // Clear image if no data
            barcodeObj.BarcodeImageSource = null;
            _mainPage?.RefreshCanvas();
            return;
        }

        // Width and height are truncated to whole pixels before generation; for example, 170.6
        // becomes 170.
        var barcodeBytes = _barcodeService.GenerateBarcode(data, _selectedBarcodeType, (int)barcodeObj.Width, (int)barcodeObj.Height, true);
        // A null result leaves the previous image in place and skips the redraw.
        if (barcodeBytes != null)
        {
            // The factory opens a new stream over the same byte array each time the image source
            // is read, so the image can be loaded more than once.
            barcodeObj.BarcodeImageSource = ImageSource.FromStream(() => new MemoryStream(barcodeBytes));
            _mainPage?.RefreshCanvas();
        }
    }

    // Helper method to convert string back to BarcodeType
    private BarcodeType ConvertStringToBarcodeType(string barcodeTypeString)
    {
        // Inverse of ConvertBarcodeTypeToString. Null or unknown strings match the discard arm and
        // become Code128.
        return barcodeTypeString switch
        {
            "Code 128" => BarcodeType.Code128,
            "Code 39" => BarcodeType.Code39,
            "QR Code" => BarcodeType.QRCode,
            "EAN-13" => BarcodeType.EAN13,
            "EAN-8" => BarcodeType.EAN8,
            "UPC-A" => BarcodeType.UPCA,
            "UPC-E" => BarcodeType.UPCE,
            _ => BarcodeType.Code128
        };
    }


    
    // Barcode Settings UI Handlers
    private async void OnBarcodeDataEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        // Update character count - Always update this regardless of panel visibility
        int length = e.NewTextValue?.Length ?? 0;
        // The counter shows the new length against 340; for example, 12 characters gives "12/340
        // characters", and a null value counts as 0.
        BarcodeCharCountLabel.Text = $"{length}/340 characters";
    }

    private async void OnChangeFileClicked(object sender, EventArgs e)
    {
        // The popup calls back with the headers, all rows and the file path once a file is chosen;
        // everything in the lambda runs only then.
        var popup = new ImportDataFilePopup(async (headers, data, filePath) =>
        {
            _availableColumns = headers;
            _allRowsData = data;
            // The first row doubles as the preview; a file with no rows gives an empty preview
            // dictionary.
            _previewData = data.FirstOrDefault() ?? new Dictionary<string, string>(); // First row for preview
            // The first header becomes the bound column, replacing any earlier choice.
            _selectedColumn = headers.Count > 0 ? headers[0] : null;
            _currentFilePath = filePath;
            var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
            if (barcodeObj != null)
            {
                barcodeObj.AvailableColumns = _availableColumns;
                barcodeObj.AllRowsData = _allRowsData;
                barcodeObj.PreviewData = _previewData;
                barcodeObj.DataSourceColumn = _selectedColumn;
                barcodeObj.DataSourcePath = filePath;
                // Barcode data, the entry box and the counter take the first row's value only; the
                // other rows stay in AllRowsData.
                if (_allRowsData != null && _allRowsData.Count > 0 && !string.IsNullOrEmpty(_selectedColumn))
                {
                    var firstRowValue = _allRowsData[0][_selectedColumn] ?? string.Empty;
                    barcodeObj.BarcodeData = firstRowValue;
                    BarcodeDataEntry.Text = firstRowValue; // Maintain input box with first row value only
                    BarcodeCharCountLabel.Text = $"{firstRowValue.Length}/340 characters";
                }
            }
            // Fires the shared print copies action after the rows have been replaced.
            JalveDex.Core.ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
            // Post-import cleanup
            //also shows column stuff in this method
            ShowColumnSelector();
            // Regenerates only after the model and picker are updated, so the image is built from
            // the first-row value.
            await RegenerateBarcodeAsync();
        });
        // Without a main page the popup is never shown, so no import takes place.
        if (Application.Current?.MainPage != null)
        {
            await Application.Current.MainPage.ShowPopupAsync(popup);
        }
    }

    
    private async void ShowColumnSelector()
    {
        // With columns, shows the section and selects the current column, or the first header when
        // none is set or the name is not found.
        if (_availableColumns != null && _availableColumns.Count > 0)
        {
            ColumnSelectorSection.IsVisible = true;
            ColumnPicker.ItemsSource = _availableColumns;
            
            if (!string.IsNullOrEmpty(_selectedColumn))
            {
                var index = _availableColumns.IndexOf(_selectedColumn);
                // For example, headers ["Name","Code"] with "Code" selected keep "Code", while a
                // stale "Price" selects "Name".
                ColumnPicker.SelectedItem = index >= 0 ? _availableColumns[index] : _availableColumns[0];
            }
            else
            {
                ColumnPicker.SelectedItem = _availableColumns[0];
            }
        }
        else
        {
            // Without columns the picker is emptied and the preview label reset; the section's
            // visibility is left as it was.
            ColumnPicker.ItemsSource = null;
            ColumnPicker.SelectedItem = null;
            DataPreviewLabel.Text = "Select a column to preview data";
        }
        

    }
    
    //manages size buttons
    private void OnBarcodeSizeButtonClicked(object sender, EventArgs e)
    {
        var button = sender as Button;
        if (button != null)
        {
            // A button matching none of the three keeps the previous size, which is then
            // reapplied.
            if (button == BarcodeSizeSmallButton)
                _selectedSize = "Small";
            else if (button == BarcodeSizeMediumButton)
                _selectedSize = "Medium";
            else if (button == BarcodeSizeLargeButton)
                _selectedSize = "Large";

            // The model size is applied before restyling. ApplyBarcodeSize exits early without a
            // main page or a barcode selection, but the buttons are still restyled.
            ApplyBarcodeSize();
            UpdateBarcodeSizeButtons();
        }
    }
    
    private void UpdateBarcodeSizeButtons()
    {
        // Pairs each size button with its size name. The button equal to _selectedSize gets the
        // active style; an unknown size leaves all three inactive.
        var buttons = new[]
        {
            (BarcodeSizeSmallButton, "Small"),
            (BarcodeSizeMediumButton, "Medium"),
            (BarcodeSizeLargeButton, "Large")
        };

        foreach (var (button, size) in buttons)
        {
            if (size == _selectedSize)
            {
                // Active style
                button.BackgroundColor = Color.FromArgb("#D97D4E");
                button.TextColor = Colors.White;
                button.BorderColor = Colors.Transparent;
                button.BorderWidth = 0;
                button.FontAttributes = FontAttributes.Bold;
            }
            else
            {
                // Inactive style
                button.BackgroundColor = Colors.White;
                button.TextColor = Color.FromArgb("#333333");
                button.BorderColor = Color.FromArgb("#DDDDDD");
                button.BorderWidth = 1;
                button.FontAttributes = FontAttributes.None;
            }
        }
    }

    private void ApplyBarcodeSize()
    {
        if (_mainPage == null || _viewModel?.SelectedObject is not BarcodeLabelObject barcodeSelected)
            return;

        // These presets must stay in line with the thresholds in RestoreBarcodeSettings: 120×30
        // restores as Small, 220×70 as Large and 170×50 as Medium.
        switch (_selectedSize)
        {
            case "Small":
                barcodeSelected.Width = 120;
                barcodeSelected.Height = 30;
                break;
            case "Medium":
                barcodeSelected.Width = 170;
                barcodeSelected.Height = 50;
                break;
            case "Large":
                barcodeSelected.Width = 220;
                barcodeSelected.Height = 70;
                break;
            // Any other size name gets the medium dimensions.
            default: // Medium as default
                barcodeSelected.Width = 170;
                barcodeSelected.Height = 50;
                break;
        }

        _mainPage.RefreshCanvas();
    }

    private void OnBarcodeAlignmentButtonClicked(object sender, EventArgs e)
    {
        var button = sender as Button;
        if (button != null)
        {
            if (button == BarcodeAlignLeftButton)
                _selectedBarcodeAlignment = TextAlignmentOption.Left;
            else if (button == BarcodeAlignCenterButton)
                _selectedBarcodeAlignment = TextAlignmentOption.Center;
            else if (button == BarcodeAlignRightButton)
                _selectedBarcodeAlignment = TextAlignmentOption.Right;

            // Same order as the size buttons: the model is updated first, then the button styles.
            ApplyBarcodeAlignment();
            UpdateBarcodeAlignmentButtons();
        }
    }

    /// <summary>
    /// Writes the alignment to the object only when both the main page and a barcode selection
    /// exist.
    /// </summary>
    private void ApplyBarcodeAlignment()
    {
        if (_mainPage == null || _viewModel?.SelectedObject is not BarcodeLabelObject barcodeObj)
            return;

        barcodeObj.Alignment = _selectedBarcodeAlignment;
        _mainPage.RefreshCanvas();
    }

    /// <summary>
    /// Exactly one button is styled active when the alignment is Left, Center or Right.
    /// </summary>
    private void UpdateBarcodeAlignmentButtons()
    {
        UpdateAlignmentButton(BarcodeAlignLeftButton, _selectedBarcodeAlignment == TextAlignmentOption.Left);
        UpdateAlignmentButton(BarcodeAlignCenterButton, _selectedBarcodeAlignment == TextAlignmentOption.Center);
        UpdateAlignmentButton(BarcodeAlignRightButton, _selectedBarcodeAlignment == TextAlignmentOption.Right);
    }

    /// <summary>
    /// Uses the same active and inactive styles as the size buttons.
    /// </summary>
    private void UpdateAlignmentButton(Button button, bool isActive)
    {
        if (isActive)
        {
            button.BackgroundColor = Color.FromArgb("#D97D4E");
            button.TextColor = Colors.White;
            button.BorderColor = Colors.Transparent;
            button.BorderWidth = 0;
            button.FontAttributes = FontAttributes.Bold;
        }
        else
        {
            button.BackgroundColor = Colors.White;
            button.TextColor = Color.FromArgb("#333333");
            button.BorderColor = Color.FromArgb("#DDDDDD");
            button.BorderWidth = 1;
            button.FontAttributes = FontAttributes.None;
        }
    }



    // Text section event handlers
    private void OnToggleThumbToggled(object sender, ToggledEventArgs e)
    {
        _showHumanReadableText = e.Value;
        // The options panel follows the toggle even when no barcode is selected.
        BarcodeTextOptionsPanel.IsVisible = e.Value;
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            barcodeObj.ShowHumanReadableText = e.Value;
            _mainPage?.RefreshCanvas();
        }
    }

    private void OnBarcodeTextPositionButtonClicked(object sender, EventArgs e)
    {
        var button = sender as Button;
        if (button == null) return;
        // Any other button keeps the previous position, but the position is still restyled and
        // saved.
        if (button == BarcodeTextAboveButton)
            _selectedTextPosition = "Above";
        else if (button == BarcodeTextBelowButton)
            _selectedTextPosition = "Below";
        UpdateTextPositionButtons();
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            // Saved as a flag, so "Above" stores false.
            barcodeObj.TextBelow = _selectedTextPosition == "Below";
            _mainPage?.RefreshCanvas();
        }
    }

    /// <summary>
    /// Clears the active look from both position buttons, including their borders.
    /// </summary>
    private void ResetTextPositionButtons()
    {
        SetInactiveTextPositionButton(BarcodeTextAboveButton);
        SetInactiveTextPositionButton(BarcodeTextBelowButton);
    }

    private void SetInactiveTextPositionButton(Button button)
    {
        button.BackgroundColor = Colors.White;
        button.TextColor = Color.FromArgb("#333333");
        button.FontAttributes = FontAttributes.None;
        button.BorderColor = Color.FromArgb("#DDDDDD");
        button.BorderWidth = 1;
    }

    private void OnBarcodeTextFontChangedInternal(string font)
    {
        _selectedTextFont = font;
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            barcodeObj.TextFontFamily = font;
            _mainPage?.RefreshCanvas();
        }
    }

    /// <summary>
    /// The string goes to the UI state field and the double to the model, so callers must pass both
    /// for the same size.
    /// </summary>
    private void OnBarcodeTextSizeChangedInternal(string sizeStr, double size)
    {
        _selectedTextSize = sizeStr;
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            barcodeObj.TextFontSize = size;
            _mainPage?.RefreshCanvas();
        }
    }

    private void OnBarcodeTextStyleButtonClicked(object sender, EventArgs e)
    {
        var button = sender as Button;
        if (button == null) return;
        bool isActive = false;

        // Only the clicked style flips; for example, with bold on, clicking Italic leaves bold on
        // and turns italic on.
        if (button == BarcodeTextBoldButton)
        {
            _isBold = !_isBold;
            isActive = _isBold;
        }
        else if (button == BarcodeTextItalicButton)
        {
            _isItalic = !_isItalic;
            isActive = _isItalic;
        }
        else if (button == BarcodeTextUnderlineButton)
        {
            _isUnderline = !_isUnderline;
            isActive = _isUnderline;
        }

        // Only the clicked button is restyled. An unknown button leaves isActive false and gets
        // the inactive look.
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

        // All three flags are written together, so the model matches the fields whichever button
        // was clicked.
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            barcodeObj.TextIsBold = _isBold;
            barcodeObj.TextIsItalic = _isItalic;
            barcodeObj.TextIsUnderline = _isUnderline;
            _mainPage?.RefreshCanvas();
        }
    }

    private void OnBarcodeLetterSpacingChanged(object sender, ValueChangedEventArgs e)
    {
        _letterSpacing = e.NewValue;

        // The label text depends on the sign: 0 gives "Normal (0px)", -0.5 gives "Tight (-0.5px)",
        // and 2 gives "Wide (+2.0px)". The minus sign comes from the number itself.
        string displayText = _letterSpacing == 0
            ? "Normal (0px)"
            : _letterSpacing < 0
                ? $"Tight ({_letterSpacing:F1}px)"
                : $"Wide (+{_letterSpacing:F1}px)";

        BarcodeLetterSpacingValueLabel.Text = displayText;

        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            // Written on every slider change, so the canvas follows the drag as it happens.
            barcodeObj.TextLetterSpacing = _letterSpacing;
            _mainPage?.RefreshCanvas();
        }
    }

    // Increment zoho analytics once per drag of the slider
    private void OnBarcodeLetterSpacingDragCompleted(object sender, EventArgs e)
    {
        // Counts one letter spacing use per completed drag rather than one per value change, and
        // only when a barcode is selected.
        if (_viewModel?.SelectedObject is BarcodeLabelObject)
        {
            var analyticsService = JalveDex.MauiProgram.Services?.GetService<JalveDex.Services.ZohoAnalyticsService>();
            analyticsService?.IncrementFeatureUsage(FeatureUsageType.LetterSpacing);
        }
    }
    
    // Text alignment button handler
    private void OnBarcodeTextAlignmentButtonClicked(object sender, EventArgs e)
    {
        var button = sender as Button;
        if (button == null) return;
        // All three buttons are reset before the clicked one is highlighted, so exactly one looks
        // active.
        ResetTextAlignmentButtons();
        button.BackgroundColor = Color.FromArgb("#D97D4E");
        button.TextColor = Colors.White;
        button.FontAttributes = FontAttributes.Bold;

        // An unmatched button keeps the previous alignment value even though it is highlighted.
        if (button == BarcodeTextAlignLeftButton)
            _selectedTextAlignment = "Left";
        else if (button == BarcodeTextAlignCenterButton)
            _selectedTextAlignment = "Center";
        else if (button == BarcodeTextAlignRightButton)
            _selectedTextAlignment = "Right";
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            // Same string-to-enum mapping as in RestoreBarcodeSettings, with Center as the
            // fallback.
            barcodeObj.TextAlignment = _selectedTextAlignment switch
            {
                "Left" => TextAlignmentOption.Left,
                "Right" => TextAlignmentOption.Right,
                _ => TextAlignmentOption.Center,
            };
            _mainPage?.RefreshCanvas();
        }
    }

    private void ResetTextAlignmentButtons()
    {
        SetInactiveTextAlignmentButton(BarcodeTextAlignLeftButton);
        SetInactiveTextAlignmentButton(BarcodeTextAlignCenterButton);
        SetInactiveTextAlignmentButton(BarcodeTextAlignRightButton);
    }

    /// <summary>
    /// Unlike the text position reset, this leaves border color and width untouched.
    /// </summary>
    private void SetInactiveTextAlignmentButton(Button button)
    {
        button.BackgroundColor = Colors.White;
        button.TextColor = Color.FromArgb("#333333");
        button.FontAttributes = FontAttributes.None;
    }


    private void OnBarcodeTextColorChangedInternal(string colorName)
    {
        // Only these twelve names are accepted. The lookup is case sensitive, and any other name
        // is ignored, leaving the field and the model unchanged.
        var colorMap = new Dictionary<string, Color>
        {
            { "Black", Colors.Black },
            { "White", Colors.White },
            { "Red", Colors.Red },
            { "Blue", Colors.Blue },
            { "Green", Colors.Green },
            { "Yellow", Colors.Yellow },
            { "Orange", Colors.Orange },
            { "Purple", Colors.Purple },
            { "Gray", Colors.Gray },
            { "Brown", Colors.Brown },
            { "Pink", Colors.Pink },
            { "Cyan", Colors.Cyan }
        };
        if (colorMap.TryGetValue(colorName, out var color))
        {
            _selectedTextColor = color;
            var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
            if (barcodeObj != null)
            {
                barcodeObj.TextColor = color;
                _mainPage?.RefreshCanvas();
            }
        }
    }

    private void OnColumnChangedInternal(string selectedCol)
    {
        // A null or empty column, as when the picker is cleared, is ignored so the current binding
        // stays.
        if (string.IsNullOrEmpty(selectedCol))
            return;
        _selectedColumn = selectedCol;
        var barcodeObj = _viewModel?.SelectedObject as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            barcodeObj.DataSourceColumn = selectedCol;
            // Choosing a column marks the object as data-bound, which RestoreImportedData checks
            // before rebuilding the picker.
            barcodeObj.UseDataSource = true;
            barcodeObj.AvailableColumns = _availableColumns;
            barcodeObj.AllRowsData = _allRowsData;
            barcodeObj.PreviewData = _previewData;
            if (_allRowsData != null && _allRowsData.Count > 0)
            {
                // Build list of BarcodeData across all rows
                var barcodeList = new List<BarcodeData>();
                // Rows without the column are skipped, and Index keeps the row's position; for
                // example, if row 1 lacks "Code", the list holds indices 0 and 2.
                for (int i = 0; i < _allRowsData.Count; i++)
                {
                    if (_allRowsData[i].ContainsKey(selectedCol))
                    {
                        string barcodeVal = _allRowsData[i][selectedCol] ?? string.Empty;
                        barcodeList.Add(new BarcodeData
                        {
                            Index = i,
                            BarcodeValue = barcodeVal,
                            IsSelected = true
                        });
                    }
                }
                // Replaces any earlier list for this object's Id, so only the current column's
                // values are kept.
                if (_viewModel.SelectedBarcodeMap.ContainsKey(barcodeObj.Id))
                    _viewModel.SelectedBarcodeMap[barcodeObj.Id] = barcodeList;
                else
                    _viewModel.SelectedBarcodeMap.Add(barcodeObj.Id, barcodeList);

                // Set barcode image and value to first row value
                var firstVal = _allRowsData[0][selectedCol] ?? string.Empty;
                // The data and image show row 1's value. The image is generated here directly
                // rather than through RegenerateBarcodeAsync.
                barcodeObj.BarcodeData = firstVal;
                // Without a barcode service, the data changes but the image stays as it was.
                if (_barcodeService != null)
                {
                    var barcodeBytes = _barcodeService.GenerateBarcode(firstVal, _selectedBarcodeType, (int)barcodeObj.Width, (int)barcodeObj.Height, true);
                    if (barcodeBytes != null)
                        barcodeObj.BarcodeImageSource = ImageSource.FromStream(() => new MemoryStream(barcodeBytes));
                }
                //update print copies as well
                JalveDex.Core.ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
                _mainPage?.RefreshCanvas();
            }
            // Update preview
            if (_previewData != null && _previewData.ContainsKey(selectedCol))
                DataPreviewLabel.Text = $"{_previewData[selectedCol]} (Preview - Row 1 of {_allRowsData?.Count ?? 0})";
        }
    }

    /// <summary>
    /// Manages rotation buttons
    /// </summary>
    private void OnBarcodeRotationButtonClicked(object sender, EventArgs e)
    {
        var button = sender as Button;
        if (button == null) return;
        ResetRotationButtons();
        button.BackgroundColor = Color.FromArgb("#D97D4E");
        button.TextColor = Colors.White;
        button.FontAttributes = FontAttributes.Bold;
        button.BorderWidth = 0;
        // Only these four angles are set. Any other button keeps the last rotation while still
        // being styled active.
        if (button == BarcodeRotation0Button)
            _selectedRotation = 0;
        else if (button == BarcodeRotation90Button)
            _selectedRotation = 90;
        else if (button == BarcodeRotation180Button)
            _selectedRotation = 180;
        else if (button == BarcodeRotation270Button)
            _selectedRotation = 270;

        ApplyBarcodeRotation();
    }

    private void ApplyBarcodeRotation()
    {
        // The rotation is written to the object only when both the main page and a barcode
        // selection exist.
        if (_mainPage == null || _viewModel?.SelectedObject is not BarcodeLabelObject barcodeObj)
            return;

        barcodeObj.Rotation = _selectedRotation;
        _mainPage.RefreshCanvas();
    }
}
