/*
 * Address, style, counter, settings and ruler handlers of the main page. Rows imported from the
 * popup go into _importedAddresses and are copied into the view model's global list and the
 * picker. For each selected address object, SelectedAddressMap keeps a list of AddressData under
 * the object's Id, recording which rows are selected and which row is the current picker item.
 * MapSelectedAddressesToAddressData changes that list and the object's DataSourceRows when the
 * picker changes. UpdateSelectedAddress copies one row into the object's fields. The alignment and
 * rotation setters change the selected object, recolour their button group and redraw.
 * UpdateRulers sizes the canvas and rulers to the label size times the zoom.
 */
using JalveDex.CustomViews;
using CommunityToolkit.Maui.Extensions;
using JalveDex.Models;
using JalveDex.Core;
using JalveDex.Views.Popups;
using LanreviaLogHandler;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
	#region Address helpers

    /// <summary>
    /// Applies one picker change to the selected address object's list. deselectAll is checked
    /// first, then selectAll. Otherwise the call adds or removes the row at addressIndex and, when
    /// pickerItemSelectedIndex is in range, moves the current-item flag to it. The selection and an
    /// undo snapshot are saved before the list is touched, even when the object has no list yet.
    /// </summary>
    private void MapSelectedAddressesToAddressData(int addressIndex, int pickerItemSelectedIndex, bool isAdd, bool deselectAll, bool selectAll)
    {
        var addressCount = _importedAddresses.Count;
        
        var label = _viewModel.CurrentLabel;

        // addressIndex must fall inside the imported rows. An out-of-range index, including −1,
        // makes the whole call do nothing, even in the select-all or deselect-all modes.
        if ((addressIndex < 0 || addressIndex >= addressCount) ||
                _viewModel.SelectedAddressMap == null ||
                _importedAddresses == null ||
                label == null)
        {
            return;
        }

        if (_viewModel.SelectedObject != null &&
            _viewModel.SelectedObject is AddressLabelObject &&
            label != null &&
            label.Objects != null &&
            _viewModel.SelectedObject != null &&
            _viewModel.SelectedObject != null)
        {
            _viewModel.SaveSelectionStateToDocument();
            _labelService.SaveUndoState();
            // The list is found by the object's Id. With no entry, value stays null and only the
            // saved state and undo snapshot remain.
            _viewModel.SelectedAddressMap.TryGetValue(_viewModel.SelectedObject.Id,
                out var value);

            if (value != null)
            {
                if (deselectAll)
                {
                    // Every entry except the one at addressIndex loses its selection. Entry 0 then
                    // becomes selected and current, and the data rows shrink to row 0 alone.
                    for (int i = 0; i < value.Count; i++)
                    {
                        if (i != addressIndex)
                        {
                            value[i].IsSelected = false;
                        }
                    }
                    if (value.Count > 0)
                    {
                        value[0].IsCurrentSelectedPickerItem = true;
                        value[0].IsSelected = true;
                    }
                    if (_viewModel.SelectedObject is AddressLabelObject addressLabelObject)
                    {
                        addressLabelObject.DataSourceRows = new List<int> { 0 };
                    }
                }
                else if (selectAll)
                {
                    for (int i = 0; i < value.Count; i++)
                    {
                        value[i].IsSelected = true;
                        value[i].IsCurrentSelectedPickerItem = false;
                    }
                    
                    // The current-item flag is restored only for an in-range picker index.
                    // Otherwise no entry is marked current after select-all.
                    if (value.Count > 0 && pickerItemSelectedIndex < value.Count && pickerItemSelectedIndex >= 0)
                    {
                        value[pickerItemSelectedIndex].IsCurrentSelectedPickerItem = true;
                    }
                    if (_viewModel.SelectedObject is AddressLabelObject addressLabelObject)
                    {
                        // Uses list positions, so 4 entries give [0, 1, 2, 3]. These match the
                        // entries' Index values because UpdateAddressListPicker builds the entries
                        // with Index = i.
                        addressLabelObject.DataSourceRows = Enumerable.Range(0, value.Count).ToList();
                    }
                }
                else
                {
                    // Handle individual address selection/deselection
                    if (addressIndex >= 0 && addressIndex < value.Count)
                    {
                        value[addressIndex].IsSelected = isAdd;
                        if (_viewModel.SelectedObject is AddressLabelObject addressLabelObject)
                        {
                            // Rebuilt from scratch from the Index of each selected entry, in list
                            // order. For example, entries 0 and 2 selected give [0, 2].
                            addressLabelObject.DataSourceRows = value.Where(a => a.IsSelected).Select(a => a.Index).ToList();
                        }
                    }
                    
                    // Handle picker item selection
                    if (pickerItemSelectedIndex >= 0 && pickerItemSelectedIndex < value.Count)
                    {
                        // Clear all current selections
                        foreach (var address in value)
                        {
                            // Every flag is cleared first so that exactly one entry ends up marked
                            // current.
                            address.IsCurrentSelectedPickerItem = false;
                        }
                        // Set the new selection
                        value[pickerItemSelectedIndex].IsCurrentSelectedPickerItem = true;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Takes the row from _importedAddresses at AddressSelectedItemIndex, not from the per-object
    /// map. It copies that row into the object's name, address, city, state and ZIP fields,
    /// redraws, and asks the print-copies action to recount. A negative index or a selection that
    /// is not an address object changes nothing.
    /// </summary>
    private void UpdateSelectedAddress()
    {
        if (_viewModel.SelectedObject is AddressLabelObject addressObj &&
            _viewModel.AddressSelectedItemIndex >= 0)
        {
            var selectedAddress = _importedAddresses[_viewModel.AddressSelectedItemIndex];
            addressObj.Name = selectedAddress.Name;
            addressObj.AddressLine1 = selectedAddress.Address1;
            addressObj.AddressLine2 = selectedAddress.Address2;
            addressObj.City = selectedAddress.City;
            addressObj.State = selectedAddress.State;
            addressObj.ZipCode = selectedAddress.ZipCode;
            RefreshCanvas();
            
            // Update print copies count based on selected addresses
            ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
        }
    }


    /// <summary>
    /// Empties the picker's display list. When isExisting is false, it also makes sure the selected
    /// object has a map entry and empties it, so UpdateAddressListPicker can refill it from the
    /// import. When isExisting is true, the saved selection list is kept so it can be restored.
    /// </summary>
    private void ResetAddresses(bool isExisting = false)
    {
        if (_viewModel.SelectedObject is AddressLabelObject)
        {
            _viewModel.AddressList.Clear();
            
            // Clear address map for this object
            if (_viewModel.SelectedObject != null && !isExisting)
            {
                _viewModel.SelectedAddressMap.TryGetValue(_viewModel.SelectedObject.Id,
                out var value);

                if (value == null)
                {
                    _viewModel.SelectedAddressMap[_viewModel.SelectedObject.Id] = new List<AddressData>();
                }
                _viewModel.SelectedAddressMap[_viewModel.SelectedObject.Id].Clear();
            }
        }
    }

    private async void OnImportAddressesClicked(object? sender, EventArgs e)
    {
        // Nothing on the page changes until the popup calls back with the rows and the CSV path.
        // The callback then stores both and rebuilds the picker.
        var importAddressPopup = new ImportAddressPopup((List<AddressData> addresses, string filePath) =>
        {   
            _currentAddressCsvPath = filePath; 
            _importedAddresses = addresses;
            UpdateAddressListPicker();
        });
        
       
        await this.ShowPopupAsync(importAddressPopup);
    }

    /// <summary>
    /// When isExisting is true, the object's previous selection is restored from the map. When it
    /// is false, the selection starts fresh: every imported row goes into the map unselected, then
    /// row 0 is selected and made current, and the object's data source becomes the CSV path with
    /// all rows. An empty import returns before anything is cleared.
    /// </summary>
    private void UpdateAddressListPicker(bool isExisting = false)
    {
        if (_importedAddresses.Count == 0)
        {
            return;
        }
        
        // The shared global list is replaced wholesale by the current import.
        _viewModel.GlobalImportedAddresses.Clear();
        _viewModel.GlobalImportedAddresses.AddRange(_importedAddresses);
        
        ResetAddresses(isExisting);

        var displayNames = _importedAddresses.Select(a => a.DisplayName).ToList();
        for (int i = 0; i < displayNames.Count; i++)
        {
            _viewModel.AddressList.Add(displayNames[i]);
        }
        AddressesLoadedLabel.Text = $"{_importedAddresses.Count} addresses loaded";

        if (_viewModel.AddressList.Count > 0)
        {
            if (isExisting == true)
            {
                if (_viewModel.SelectedObject != null && _viewModel.SelectedObject is AddressLabelObject)
                {
                    _viewModel.SelectedAddressMap.TryGetValue(_viewModel.SelectedObject.Id,
                out var value);

                    if (value != null && addressListPicker != null)
                    {
                        addressListPicker.SelectedIndexes.Clear();
                        // FindIndex gives −1 when no entry is marked current, and that −1 is
                        // passed on to InitializeOldPickerState unchanged.
                        var currentSelectedItemIndex = value.FindIndex(d => d.IsCurrentSelectedPickerItem == true);
                        
                        // Populate selected addresses from map
                        for (int i = 0; i < value.Count; i++)
                        {
                            // The Contains check keeps duplicate Index values out of the picker's
                            // selected indexes.
                            if (value[i].IsSelected && !addressListPicker.SelectedIndexes.Contains(value[i].Index))
                            {
                                addressListPicker.SelectedIndexes.Add(value[i].Index);
                            }
                        }

                        addressListPicker?.InitializeOldPickerState(currentSelectedItemIndex);

                    }
                }
            }
            else
            {
                addressListPicker?.ResetPickerState(null);
                
                // Initialize address map for this object with all imported addresses
                if (_viewModel.SelectedObject != null && _viewModel.SelectedObject is AddressLabelObject)
                {
                    _viewModel.SelectedAddressMap.TryGetValue(_viewModel.SelectedObject.Id,
                    out var value);

                    // ResetAddresses has just created or emptied this list, so value is non-null
                    // and empty whenever the selected object is an address object.
                    if (value != null)
                    {
                        for (int i = 0; i < _importedAddresses.Count; i++)
                        {
                            _viewModel.SelectedAddressMap[_viewModel.SelectedObject.Id].Add(new AddressData
                            {
                                Index = i,
                                IsSelected = false,
                                Name = _importedAddresses[i].Name,
                                Address1 = _importedAddresses[i].Address1,
                                Address2 = _importedAddresses[i].Address2,
                                City = _importedAddresses[i].City,
                                State = _importedAddresses[i].State,
                                ZipCode = _importedAddresses[i].ZipCode,
                                Country = _importedAddresses[i].Country
                            });
                        }
                        // Index 0 exists here because the import held at least one row.
                        _viewModel.SelectedAddressMap[_viewModel.SelectedObject.Id][0].IsSelected = true;
                        
                        // Save CSV path for export
                        if (_viewModel.SelectedObject is AddressLabelObject addressObj)
                        {
                            addressObj.DataSourcePath = _currentAddressCsvPath ?? string.Empty;
                            // All imported rows become data rows, so 3 rows give [0, 1, 2].
                            addressObj.DataSourceRows = Enumerable.Range(0, _importedAddresses.Count).ToList();
                        }
                        
                        _viewModel.SelectedAddressMap[_viewModel.SelectedObject.Id][0].IsCurrentSelectedPickerItem = true;
                    }
                    
                }
            }
            // Runs after both branches, so the object's fields always show the row at the view
            // model's selected index.
            UpdateSelectedAddress();
        }
    }

    /// <summary>
    /// For an address object, only the picker is reset, to the "none" label. Other object types
    /// pass through unchanged. Exceptions are logged, not rethrown.
    /// </summary>
    private void DeleteLabelObject()
    {
        try
        {
            if (_viewModel.SelectedObject == null) return;
            
            switch (_viewModel.SelectedObject.ObjectType)
            {
                case LabelObjectType.Address:
                    addressListPicker.ResetPickerState(LanguageResourceManager.LBL_NONE);
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    /// <summary>
    /// Stores the barcode position on the address object, highlights the matching button and
    /// redraws. With no address object selected, nothing changes.
    /// </summary>
    private void SetAddressBarcodePosition(bool above)
    {
        if (_viewModel.SelectedObject is AddressLabelObject addrObj)
        {
            addrObj.BarcodeAbove = above;
            UpdateAddressBarcodePositionButtons(above);
            RefreshCanvas();
        }
    }

    private void UpdateAddressBarcodePositionButtons(bool above)
    {
        // The two buttons always show opposite states: the active one gets the highlight
        // background and white text, the other a transparent background and dark text.
        AddressBarcodeAboveButton.BackgroundColor = above ? Color.FromArgb("#D97D4E") : Colors.Transparent;
        AddressBarcodeAboveButton.TextColor = above ? Colors.White : Color.FromArgb("#333333");
        AddressBarcodeBelowButton.BackgroundColor = above ? Colors.Transparent : Color.FromArgb("#D97D4E");
        AddressBarcodeBelowButton.TextColor = above ? Color.FromArgb("#333333") : Colors.White;
    }

    private void UpdateAddressStyleButton(Button button, bool isActive)
    {
        button.BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
        button.TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
    }

    private void SetAddressAlignment(TextAlignmentOption alignment)
    {
        if (_viewModel.SelectedObject is AddressLabelObject addrObj)
        {
            addrObj.TextAlignment = alignment;
            UpdateAddressAlignmentButtons(alignment);
            RefreshCanvas();
        }
    }

    /// <summary>
    /// Exactly one button is highlighted when the alignment is Left, Center or Right. Any other
    /// value highlights none.
    /// </summary>
    private void UpdateAddressAlignmentButtons(TextAlignmentOption alignment)
    {
        var buttons = new[] {
            (AddressAlignLeftButton, TextAlignmentOption.Left),
            (AddressAlignCenterButton, TextAlignmentOption.Center),
            (AddressAlignRightButton, TextAlignmentOption.Right)
        };
        foreach (var (button, align) in buttons)
        {
            bool isActive = align == alignment;
            button.BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
            button.TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
        }
    }

    private void SetAddressRotation(double rotation)
    {
        if (_viewModel.SelectedObject is AddressLabelObject addrObj)
        {
            addrObj.Rotation = rotation;
            UpdateAddressRotationButtons(rotation);
            RefreshCanvas();
        }
    }

    private void UpdateAddressRotationButtons(double rotation)
    {
        var buttons = new[] {
            (AddressRotation0Button, 0),
            (AddressRotation90Button, 90),
            (AddressRotation180Button, 180),
            (AddressRotation270Button, 270)
        };
        foreach (var (button, rot) in buttons)
        {
            // The tolerance is 0.1, so 90.05 still lights the 90 button. A rotation such as 45
            // lights none of the four.
            bool isActive = Math.Abs(rot - rotation) < 0.1;
            button.BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
            button.TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
        }
    }

    private void UpdateCounterPreview(CounterLabelObject counterObj)
    {
        var startValue = counterObj.StartValue;
        var increment = counterObj.Increment;
        var labelsPerNumber = counterObj.LabelsPerNumber;
        var digits = counterObj.Digits;
        var prefix = counterObj.Prefix;
        var suffix = counterObj.Suffix;

        // Removes every child except the first, so the first child stays as the stack's fixed
        // header.
        while (CounterPreviewStack.Children.Count > 1) { CounterPreviewStack.Children.RemoveAt(1); }
        int previewCount = Math.Min(labelsPerNumber + 2, 6);
    }

    /// <summary>
    /// Same pattern as the address setter, but for counter objects. It does nothing unless a
    /// counter object is selected.
    /// </summary>
    private void SetCounterAlignment(TextAlignmentOption alignment)
    {
        if (_viewModel.SelectedObject is CounterLabelObject counterObj)
        {
            counterObj.TextAlignment = alignment;
            UpdateCounterAlignmentButtons(alignment);
            RefreshCanvas();
        }
    }

    private void UpdateCounterAlignmentButtons(TextAlignmentOption alignment)
    {
        var buttons = new[] {
            (CounterAlignLeftButton, TextAlignmentOption.Left),
            (CounterAlignCenterButton, TextAlignmentOption.Center),
            (CounterAlignRightButton, TextAlignmentOption.Right)
        };
        foreach (var (button, align) in buttons)
        {
            bool isActive = align == alignment;
            button.BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
            button.TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
        }
    }

    /// <summary>
    /// Same pattern for date/time objects. It does nothing unless a date/time object is selected.
    /// </summary>
    private void SetDateTimeAlignment(TextAlignmentOption alignment)
    {
        if (_viewModel.SelectedObject is DateTimeLabelObject dtObj)
        {
            dtObj.TextAlignment = alignment;
            UpdateDateTimeAlignmentButtons(alignment);
            RefreshCanvas();
        }
    }

    private void UpdateDateTimeAlignmentButtons(TextAlignmentOption alignment)
    {
        var buttons = new[] {
            (DateTimeAlignLeftButton, TextAlignmentOption.Left),
            (DateTimeAlignCenterButton, TextAlignmentOption.Center),
            (DateTimeAlignRightButton, TextAlignmentOption.Right)
        };
        foreach (var (button, align) in buttons)
        {
            bool isActive = align == alignment;
            button.BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
            button.TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
        }
    }

    private void OnSettingsClicked(object? sender, EventArgs e)
    {
        try
        {
            // settingPopup is declared before it is built so the close lambda can capture it and
            // remove that same instance from MainGrid. The popup is an overlay child spanning
            // three grid rows, not a popup shown through ShowPopupAsync.
            SettingPopup? settingPopup = null;
            settingPopup = new SettingPopup(
                _rulerUnit,
                (unit) =>
                {
                    // A unit change updates the stored ruler unit and the view model's centimetre
                    // flag. It then redraws the rulers and, if an object is selected, its position
                    // and size panel.
                    _rulerUnit = unit;
                    _viewModel.SetDisplayUnit(unit == RulerUnit.Centimeters);
                    UpdateRulers();
                    if (_viewModel.SelectedObject != null) UpdatePositionSizePanel(_viewModel.SelectedObject);
                },
                () => RefreshCanvas(),
                () => { if (settingPopup != null) MainGrid.Children.Remove(settingPopup); }
            );
            Grid.SetRowSpan(settingPopup, 3);
            MainGrid.Children.Add(settingPopup);
        }catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }
    #endregion

    /// <summary>
    /// Sizes everything from the label's pixel size times the zoom, with a 24-pixel band on the
    /// left and top for the rulers. For example, a 400×200 label at zoom 1.5 gives a 600×300 canvas
    /// at (24,24), a 624×324 wrapper and a 704×404 sub-parent. A zoom of 0 or less counts as 1. A
    /// missing size or a non-positive dimension returns without changes, and exceptions are only
    /// logged.
    /// </summary>
    public void UpdateRulers()
    {
        try
        {
            if (_viewModel?.CurrentLabel?.Size == null) return;
            double wPx = _viewModel.CurrentLabel.Size.WidthPixels;
            double hPx = _viewModel.CurrentLabel.Size.HeightPixels;
            if (wPx <= 0 || hPx <= 0) return;
            double zoom = _viewModel.ZoomLevel;
            if (zoom <= 0) zoom = 1;
            double scaledPixelsW = wPx * zoom;
            double scaledPixelsH = hPx * zoom;
            double outerW = scaledPixelsW + 24;
            double outerH = scaledPixelsH + 24;
            
            
            CanvasContainerWrapper.WidthRequest = outerW;
            CanvasContainerWrapper.HeightRequest = outerH;

            CanvasContainerLayout.WidthRequest = outerW;
            CanvasContainerLayout.HeightRequest = outerH;

             CanvasSubParentContainer.WidthRequest = outerW + 80;
            CanvasSubParentContainer.HeightRequest = outerH + 80;


            AbsoluteLayout.SetLayoutBounds(LabelCanvas, new Rect(24, 24, scaledPixelsW, scaledPixelsH));
            LabelCanvas.WidthRequest = scaledPixelsW;
            LabelCanvas.HeightRequest = scaledPixelsH;


            AbsoluteLayout.SetLayoutBounds(HorizontalRulerBorder, new Rect(24, 0, scaledPixelsW, 24));
            // Each ruler gets a new drawable built from the unscaled pixel length, the unit and
            // the zoom, and Invalidate makes it redraw.
            HorizontalRuler.Drawable = new HorizontalRulerDrawable(wPx, _rulerUnit, zoom);
            HorizontalRuler.WidthRequest = scaledPixelsW;
            HorizontalRulerBorder.WidthRequest = scaledPixelsW;
            HorizontalRuler.Invalidate();


            AbsoluteLayout.SetLayoutBounds(VerticalRulerBorder, new Rect(0, 24, 24, scaledPixelsH));
            VerticalRuler.Drawable = new VerticalRulerDrawable(hPx, _rulerUnit, zoom);
            VerticalRuler.HeightRequest = scaledPixelsH;
            VerticalRulerBorder.HeightRequest = scaledPixelsH;
            VerticalRuler.Invalidate();

            // The measures are invalidated from the innermost container outward so each parent
            // picks up the new size requests.
            CanvasContainerLayout.InvalidateMeasure();
            CanvasContainerWrapper.InvalidateMeasure();
            CanvasSubParentContainer.InvalidateMeasure();
            CanvasRootContainer.InvalidateMeasure();
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }
}
