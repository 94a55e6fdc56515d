using JalveDex.Core;

namespace JalveDex.Views;

public partial class BarcodeSettingsView : ContentView
{
    /// <summary>
    /// Clears all four rotation buttons so the caller can then highlight exactly one; the inactive
    /// look includes a 1-unit light grey border.
    /// </summary>
    private void ResetRotationButtons()
    {
        SetInactiveRotationButton(BarcodeRotation0Button);
        SetInactiveRotationButton(BarcodeRotation90Button);
        SetInactiveRotationButton(BarcodeRotation180Button);
        SetInactiveRotationButton(BarcodeRotation270Button);
    }
    
    /// <summary>
    /// Inactive rotation style is a white fill, dark grey text, normal weight and a 1-unit light
    /// grey border.
    /// </summary>
    private void SetInactiveRotationButton(Button button)
    {
        button.BackgroundColor = Colors.White;
        button.TextColor = Color.FromArgb("#333333");
        button.FontAttributes = FontAttributes.None;
        button.BorderColor = Color.FromArgb("#DDDDDD");
        button.BorderWidth = 1;
    }
    
    /// <summary>
    /// Changes only fill, text colour and weight, so any border set by SetInactiveRotationButton
    /// stays in place.
    /// </summary>
    private void SetActiveButton(Button button)
    {
        button.BackgroundColor = Color.FromArgb("#D97D4E");
        button.TextColor = Colors.White;
        button.FontAttributes = FontAttributes.Bold;
    }
    
    /// <summary>
    /// Counterpart of SetActiveButton; it also leaves the border untouched.
    /// </summary>
    private void SetInactiveButton(Button button)
    {
        button.BackgroundColor = Colors.White;
        button.TextColor = Color.FromArgb("#333333");
        button.FontAttributes = FontAttributes.None;
    }
    
    // Public method to get all rows data (for mode switching)
    public List<Dictionary<string, string>> GetAllRowsData()
    {
        // Returns the field itself, so callers that modify the list change this view's rows.
        return _allRowsData;
    }
    
    // Get selected column
    public string GetSelectedColumn()
    {
        return _selectedColumn;
    }
    
    // Get column data for validation
    public List<string> GetColumnData(string columnName)
    {
        // Returns null instead of an empty list when there are no rows, so callers must check for
        // null.
        if (_allRowsData == null || _allRowsData.Count == 0)
        {
            return null;
        }
        
        var columnData = new List<string>();
        foreach (var rowData in _allRowsData)
        {
            // Rows without the column are skipped, not padded, so the result can be shorter than
            // the row count and its indexes need not match row indexes.
            if (rowData.ContainsKey(columnName))
            {
                columnData.Add(rowData[columnName]);
            }
        }
        
        // Also null when no row has the column, such as a misspelled name, so an empty list is
        // never returned.
        return columnData.Count > 0 ? columnData : null;
    }
    
    /// <summary>
    /// Rebuilds the whole panel from the selected object; it does nothing unless that object is a
    /// barcode.
    /// </summary>
    public void RefreshSettings()
    {
        if (_viewModel?.SelectedObject is Models.BarcodeLabelObject barcodeObj)
        {
            // Ensure manual barcode preserved before any changes
            if (string.IsNullOrEmpty(barcodeObj.ManualBarcodeData))
            {
                // Runs before RestoreImportedData because that call can overwrite BarcodeData with
                // the first imported row; seeding first keeps the typed text as the manual value.
                barcodeObj.ManualBarcodeData = barcodeObj.BarcodeData ?? string.Empty;
            }
            
            // Restore imported data and column selection
            RestoreImportedData(barcodeObj);
            
            // Restore barcode settings for this object
            RestoreBarcodeSettings(barcodeObj);
            
            // Set data entry text based on current mode
            if (barcodeObj.UseDataSource)
            {
                // In data mode, BarcodeData may already hold the first-row preview set by
                // RestoreImportedData.
                var displayText = barcodeObj.BarcodeData ?? string.Empty;
                BarcodeDataEntry.Text = displayText;
                // The 340 is only shown in the counter; nothing here truncates or rejects longer
                // text.
                BarcodeCharCountLabel.Text = $"{displayText.Length}/340 characters";
            }
            else
            {
                var manualText = barcodeObj.ManualBarcodeData ?? string.Empty;
                BarcodeDataEntry.Text = manualText;
                BarcodeCharCountLabel.Text = $"{manualText.Length}/340 characters";
            }
            
            // Set UI state based on current mode
            if (barcodeObj.UseDataSource)
            {
                // Data mode
                SetActiveButton(DataToggleBtn);
                SetInactiveButton(ManualToggleBtn);
                ManualBarcodePanel.IsVisible = false;
                DataBarcodePanel.IsVisible = true;
            }
            else
            {
                // Manual mode (default)
                SetActiveButton(ManualToggleBtn);
                SetInactiveButton(DataToggleBtn);
                ManualBarcodePanel.IsVisible = true;
                DataBarcodePanel.IsVisible = false;
            }
            
            // Set barcode format picker
            SetBarcodeTypePicker();
            
            // Text wrapper settings
            SetTextFontPicker();
            SetTextSizePicker();
            SetTextColorPicker();
            
            // Update button states for numeric/alignment/style buttons
            UpdateBarcodeSizeButtons();
            UpdateBarcodeAlignmentButtons();
            UpdateTextStyleButtons(); // Regular/Italic/Bold/Underline buttons
            UpdateTextPositionButtons(); // Top/Bottom buttons
            UpdateTextAlignmentButtons(); // Left/Center/Right alignment buttons
            UpdateRotationButtons(); // Rotation buttons (0, 90, 180, 270)
            
            // Set toggle state
            ToggleThumb.IsToggled = _showHumanReadableText;
            // This overrides the panel visibility that RestoreBarcodeSettings set from
            // UseBarcodeText, so the field decides the final state.
            BarcodeTextOptionsPanel.IsVisible = _showHumanReadableText;
            
            // Set letter spacing slider
            BarcodeLetterSpacingSlider.Value = _letterSpacing;
            
        }
    }

    /// <summary>
    /// Only manual mode commits what was typed; in data mode the entry text is never written back
    /// to the object.
    /// </summary>
    private async void OnBarcodeDataEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (_viewModel?.SelectedObject is Models.BarcodeLabelObject barcodeObj)
        {
            var enteredText = BarcodeDataEntry.Text ?? string.Empty;
            
            if (!barcodeObj.UseDataSource) // Manual mode
            {
                // Whitespace-only input counts as empty, and the last manual text is restored to
                // both the entry and BarcodeData.
                if (string.IsNullOrEmpty(enteredText.Trim()))
                {
                    // Don't allow empty strings, restore previous manual data
                    var previousText = barcodeObj.ManualBarcodeData ?? string.Empty;
                    BarcodeDataEntry.Text = previousText;
                    barcodeObj.BarcodeData = previousText;
                }
                else
                {
                    // The text is stored untrimmed, so leading and trailing spaces are kept.
                    barcodeObj.ManualBarcodeData = enteredText;
                    // Also update BarcodeData for immediate barcode generation
                    barcodeObj.BarcodeData = enteredText;
                }
                
                // Update character count
                BarcodeCharCountLabel.Text = $"{barcodeObj.BarcodeData.Length}/340 characters";
                
                // Regeneration runs after both fields and the counter are updated, so it renders
                // the committed text.
                await RegenerateBarcodeAsync();
            }
                // In data mode, keep the original imported data unchanged
        }
    }

    

    
    private void UnfocusBarcodeManualEditor()
    {
        // Losing focus raises Unfocused, which runs OnBarcodeDataEntryUnfocused and commits the
        // manual text.
        if (BarcodeDataEntry.IsFocused)
        {
            BarcodeDataEntry.Unfocus();
        }
    }
    
    /// <summary>
    /// Must run on the same instance that subscribed. Calling it twice does no harm because
    /// removing a handler that is not attached does nothing.
    /// </summary>
    public void Cleanup()
    {
        // Unsubscribe to prevent memory leaks
        ActionSingleton.Instance.UnfocusBarcodeManualEditorAction -= UnfocusBarcodeManualEditor;
    }
}
