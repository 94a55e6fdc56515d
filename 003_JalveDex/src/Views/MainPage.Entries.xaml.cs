/*
 * Code-behind for the label editor page. It covers the date auto-update toggle, reading a PNG's
 * pixel size from its header, and clearing the selection on a background tap or after undo/redo.
 * It also asks for confirmation before printing when objects go past the label, converts positions
 * between pixels and inches or millimetres, and filters the four Imb entry fields. Entry handlers
 * write straight onto the selected AddressLabelObject and call RefreshCanvas, so the canvas tracks
 * every keystroke. The Imb handlers share the _isStripping flag so their own Text writes are not
 * handled twice.
 */
using JalveDex.Models;
using JalveDex.Core;

namespace JalveDex.Views
{
    public partial class MainPage : ContentPage
    {
        private void SetAutoUpdate(bool autoUpdate)
        {
            // Only a selected DateTimeLabelObject reacts; with any other selection neither the
            // object nor the buttons change.
            if (_viewModel.SelectedObject is DateTimeLabelObject dtObj)
            {
                dtObj.UseCurrentDateTime = autoUpdate;
                UpdateAutoUpdateButtons(autoUpdate);
                RefreshCanvas();
            }
        }

        private void UpdateAutoUpdateButtons(bool autoUpdate)
        {
            // The Yes/No buttons act as one toggle: the active side gets the accent fill and white
            // text, the other side goes transparent with dark text.
            AutoUpdateYesButton.BackgroundColor = autoUpdate ? Color.FromArgb("#D97D4E") : Colors.Transparent;
            AutoUpdateYesButton.TextColor = autoUpdate ? Colors.White : Color.FromArgb("#333333");
            AutoUpdateNoButton.BackgroundColor = autoUpdate ? Colors.Transparent : Color.FromArgb("#D97D4E");
            AutoUpdateNoButton.TextColor = autoUpdate ? Color.FromArgb("#333333") : Colors.White;
        }

        private Task<(double width, double height)> GetImageDimensionsAsync(byte[] imageBytes)
        {
            // Parsing runs on the thread pool, and any exception here (bad signature, missing
            // IHDR, or EndOfStreamException from ReadExactly on short input) surfaces when the
            // caller awaits the task.
            return Task.Run<(double width, double height)>(() =>
            {
                using var stream = new MemoryStream(imageBytes);

                byte[] signature = new byte[8];

                // Only the first four of the eight signature bytes are compared below; the rest
                // are read just to move the stream to the first chunk.
                stream.ReadExactly(signature, 0, 8);

                // Verify PNG signature
                if (signature[0] != 0x89 || signature[1] != 0x50 || signature[2] != 0x4E || signature[3] != 0x47)
                    throw new Exception("Not a valid PNG file");

                // Skip chunk length (4 bytes)
                stream.ReadExactly(signature, 0, 4);

                // Read IHDR chunk type (4 bytes) - must be "IHDR"
                stream.ReadExactly(signature, 0, 4);

                // IHDR must be the first chunk, so its data (width, then height) starts right
                // after these type bytes.
                if (signature[0] != 0x49 || signature[1] != 0x48 || signature[2] != 0x44 || signature[3] != 0x52)
                    throw new Exception("PNG IHDR chunk not found");

                // Read width and height (4 bytes each)
                byte[] sizeBytes = new byte[4];

                stream.ReadExactly(sizeBytes, 0, 4);

                // Width is a big-endian 32-bit value; for example bytes 00 00 01 F4 give (1 << 8)
                // | 0xF4 = 500.
                int width = (sizeBytes[0] << 24) | (sizeBytes[1] << 16) | (sizeBytes[2] << 8) | sizeBytes[3];

                stream.ReadExactly(sizeBytes, 0, 4);
                int height = (sizeBytes[0] << 24) | (sizeBytes[1] << 16) | (sizeBytes[2] << 8) | sizeBytes[3];

                return (width, height);
            });
        }

        /// <summary>
        /// Any exception is logged and swallowed, so a layout problem never breaks the tap gesture.
        /// </summary>
        private void OnCanvasBackgroundTapped(object sender, TappedEventArgs e)
        {
            try
            {
                // When tapped outside any label object, deselect all
                if (sender is ScrollView scrollView)
                {
                    var position = e.GetPosition(scrollView);

                    // GetPosition can return null, and then the tap is ignored.
                    if (!position.HasValue)
                        return;

                    var containerBounds = LabelCanvas.Bounds;

                    // Builds the canvas rectangle in the ScrollView's coordinates by adding the
                    // offsets of the two parent layouts and a fixed 24-unit offset on each axis.
                    var containerRect = new Rect(
                        x: CanvasSubParentContainer.X + CanvasContainerLayout.X + 24d,
                        y: CanvasSubParentContainer.Y + CanvasContainerLayout.Y + 24d,
                        width: LabelCanvas.Width,
                        height: LabelCanvas.Height
                    );

                    // Check if tap is outside container bounds
                    if (position.Value.X < containerRect.X ||
                        position.Value.X > containerRect.X + containerBounds.Width ||
                        position.Value.Y < containerRect.Y ||
                        position.Value.Y > containerRect.Y + containerBounds.Height)
                    {
                        // Deselect all when tapped outside container
                        DeselectAllObjects();
                    }
                }
            }
            catch (Exception ex)
            {
                // Taps inside the rectangle fall through here without change, leaving selection to
                // the label objects' own handlers.
                LanreviaLogHandler.LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// Public entry point that clears the selection and redraws.
        /// </summary>
        public void DeselectAllObjects()
        {
            // The barcode manual editor is unfocused first, before the selection it edits is
            // cleared.
            ActionSingleton.Instance.UnfocusBarcodeManualEditorAction?.Invoke();

            _viewModel.DeselectAll();
            UpdatePropertyPanelVisibility();
            RefreshCanvas();
        }

        /// <summary>
        /// Used after undo/redo. After clearing, it reselects the first address object that has at
        /// least one address in SelectedAddressMap and rebuilds the picker from that list.
        /// </summary>
        private void DeselectAllObjectsWhileUndoRedo()
        {
            try
            {
                // Deselect all objects first
                _viewModel.DeselectAll();

                var addressObjects = _viewModel.CurrentLabel?.Objects.OfType<AddressLabelObject>().ToList();
                if (addressObjects != null && addressObjects.Count > 0)
                {
                    // Objects without a map entry, or with an empty list, are skipped; if none
                    // qualify, everything stays deselected.
                    var firstAddrObj = addressObjects.FirstOrDefault(a => _viewModel.SelectedAddressMap.ContainsKey(a.Id) && _viewModel.SelectedAddressMap[a.Id].Count > 0);
                    if (firstAddrObj != null)
                    {
                        _viewModel.SelectObject(firstAddrObj);
                        if (_viewModel.SelectedAddressMap.TryGetValue(firstAddrObj.Id, out var addresses) && addresses != null && addresses.Count > 0)
                        {
                            // Each address is copied into a new AddressData, so later edits
                            // through the picker do not change the entries held in
                            // SelectedAddressMap.
                            _importedAddresses = addresses.Select(a => new AddressData
                            {
                                Index = a.Index,
                                Name = a.Name,
                                Address1 = a.Address1,
                                Address2 = a.Address2,
                                City = a.City,
                                State = a.State,
                                ZipCode = a.ZipCode,
                                Country = a.Country,
                                IsSelected = a.IsSelected,
                                IsCurrentSelectedPickerItem = a.IsCurrentSelectedPickerItem
                            }).ToList();

                            // Runs after _importedAddresses is replaced, so the picker is built
                            // from the restored list.
                            UpdateAddressListPicker(true);

                            // Only update address panel if there is an address to show
                            var selectedAddress = addresses.FirstOrDefault(a => a.IsCurrentSelectedPickerItem) ?? addresses.FirstOrDefault(a => a.IsSelected) ?? addresses.FirstOrDefault();
                            // The address shown is chosen in order: the current picker item, else
                            // the first one marked IsSelected, else the first in the list.
                            if (selectedAddress != null)
                            {
                                // Writes the chosen address onto the object so the canvas draws
                                // the restored address.
                                firstAddrObj.Name = selectedAddress.Name;
                                firstAddrObj.AddressLine1 = selectedAddress.Address1;
                                firstAddrObj.AddressLine2 = selectedAddress.Address2;
                                firstAddrObj.City = selectedAddress.City;
                                firstAddrObj.State = selectedAddress.State;
                                firstAddrObj.ZipCode = selectedAddress.ZipCode;
                                firstAddrObj.Country = selectedAddress.Country;
                            }
                        }
                    }
                }
                // These run even when no address object was reselected, so panels, canvas and
                // print copies always match the cleared selection.
                UpdatePropertyPanelVisibility();
                RefreshCanvas();
                _viewModel.UpdatePrintCopies();
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
            }
        }

        private void UpdatePrintCopiesEntryDisability(bool isDisabled)
        {
            entryPrintCopies.IsEnabled = !isDisabled;
        }

        /// <summary>
        /// Returns true when any object spills past the label edge. For a 400-pixel-wide label, an
        /// object at X 350 with Width 60 reaches 410 and counts. An object that ends exactly at 400
        /// does not.
        /// </summary>
        private bool HasObjectsOutsideLabelBounds()
        {
            try
            {
                // With no label or no size there is nothing to check, so the method returns false.
                if (_viewModel.CurrentLabel?.Size == null)
                    return false;

                double labelWidth = _viewModel.CurrentLabel.Size.WidthPixels;
                double labelHeight = _viewModel.CurrentLabel.Size.HeightPixels;

                return _viewModel.CurrentLabel.Objects.Any(obj =>
                    obj.X < 0 || obj.Y < 0 ||
                    obj.X + obj.Width > labelWidth ||
                    obj.Y + obj.Height > labelHeight);
            }
            catch (Exception ex)
            {
                // Any failure is logged and treated as "nothing outside", so printing goes on
                // without the warning.
                LanreviaLogHandler.LogHandler.LogError(ex);
            }

            return false;
        }

        private async Task HandlePrintCommand()
        {
            try
            {
                if (HasObjectsOutsideLabelBounds())
                {
                    // The accept button is the Cancel label and the cancel button is Print, so
                    // true means the user chose Cancel.
                    var cancel = await DisplayAlert(
                        LanguageResourceManager.LBL_PRINT,
                       LanguageResourceManager.MSG_PRINT_CHECK!,
                        LanguageResourceManager.LBL_CANCEL,
                        LanguageResourceManager.LBL_PRINT);
                    if (cancel)
                        return;
                }

                await _viewModel.PrintCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// async void is needed for the event signature; HandlePrintCommand catches and logs its
        /// own exceptions, so none escape the handler.
        /// </summary>
        private async void BtnPrintClicked(object sender, EventArgs e)
        {
            await HandlePrintCommand();
        }

        private double PixelsPerInch
        {
            get
            {
                // Derives the label's resolution from its pixel and inch widths; for example 812
                // pixels over 4 inches gives 203.
                var size = _viewModel?.CurrentLabel?.Size;
                if (size != null && size.WidthInches > 0 && size.WidthPixels > 0)
                    return size.WidthPixels / size.WidthInches;
                // Falls back to 96 when there is no label size or either width is zero or
                // negative, which also avoids dividing by zero.
                return 96.0;
            }
        }

        private double PixelsToDisplay(double pixels)
        {
            // At 203 pixels per inch, 406 pixels is 2 inches, shown as 50.8 in millimetre mode.
            // Millimetres round to 2 decimals and inches to 4.
            double inches = pixels / PixelsPerInch;
            return UseMillimeters ? Math.Round(inches * 25.4, 2) : Math.Round(inches, 4);
        }

        private double DisplayToPixels(double displayValue)
        {
            // Reverse of PixelsToDisplay: 50.8 mm is 2 inches, which is 406 pixels at 203 per
            // inch. The result is rounded to 2 decimals, so a round trip can shift a value
            // slightly.
            return Math.Round((UseMillimeters ? displayValue / 25.4 : displayValue) * PixelsPerInch, 2);
        }

        private string PositionSizeUnitLabel => UseMillimeters ? "(mm)" : "(in)";

        private void UpdatePositionSizePanel(LabelObject? obj)
        {
            // A null object leaves the fields showing their previous values.
            if (obj == null)
                return;

            lblPositionSizeUnit.Text = PositionSizeUnitLabel;
            // The F3 format shows millimetres (rounded to 2 places) with a trailing zero and trims
            // inches (rounded to 4 places) to 3 decimals.
            entryLabelObjectX.Text = PixelsToDisplay(obj.X).ToString("F3");
            entryLabelObjectY.Text = PixelsToDisplay(obj.Y).ToString("F3");
            entryLabelObjectWidth.Text = PixelsToDisplay(obj.Width).ToString("F3");
            entryLabelObjectHeight.Text = PixelsToDisplay(obj.Height).ToString("F3");
        }

        private void ImbBarcodeIdEntryChanged(object sender, TextChangedEventArgs eventArgs)
        {
            // Setting Text below raises TextChanged again; this flag makes that nested call return
            // at once instead of filtering twice.
            if (_isStripping)
                return;

            _isStripping = true;

            try
            {
                // The new text goes through StripNonDigits with a limit of 2, and the result
                // replaces the entry text before the object is updated.
                ImbBarcodeIdEntry.Text = StripNonDigits(eventArgs.NewTextValue, 2);

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    // Uses the value read back from the entry, and falls back to "00" only if that
                    // is null.
                    obj.ImbBarcodeId = ImbBarcodeIdEntry.Text ?? "00";
                    RefreshCanvas();
                }
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the flag set and block every
                // later edit in all four Imb fields.
                _isStripping = false;
            }
        }

        private void ImbServiceTypeEntryChanged(object sender, TextChangedEventArgs eventArgs)
        {
            if (_isStripping)
                return;

            _isStripping = true;

            try
            {
                // Same guarded pattern as the barcode ID, with a limit of 3 and a fallback of
                // "000".
                ImbServiceTypeEntry.Text = StripNonDigits(eventArgs.NewTextValue, 3);

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    obj.ImbServiceType = ImbServiceTypeEntry.Text ?? "000";
                    RefreshCanvas();
                }
            }
            finally
            {
                _isStripping = false;
            }
        }

        private void ImbMailerIdEntryChanged(object sender, TextChangedEventArgs eventArgs)
        {
            if (_isStripping)
                return;

            _isStripping = true;

            try
            {
                // The mailer ID's length depends on the serial number: if the serial field has
                // exactly 9 characters, the mailer ID is limited to 6, otherwise to 9.
                int len = 9;

                if (!string.IsNullOrWhiteSpace(ImbSerialNumberEntry.Text))
                {
                    // For example, serial "123456789" sets len to 6; a 6-character or empty serial
                    // leaves it at 9.
                    len = ImbSerialNumberEntry.Text.Length == 9 ? 6 : 9;
                }

                ImbMailerIdEntry.Text = StripNonDigits(eventArgs.NewTextValue, len);

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    // The zero fallback is as long as the limit computed above.
                    obj.ImbMailerId = ImbMailerIdEntry.Text ?? (len == 9 ? "000000000" : "000000");
                    RefreshCanvas();
                }
            }
            finally
            {
                _isStripping = false;
            }
        }

        private void ImbSerialNumberEntryChanged(object sender, TextChangedEventArgs eventArgs)
        {
            if (_isStripping)
                return;

            _isStripping = true;

            try
            {
                // Mirror of the mailer ID rule: a 9-character mailer ID limits the serial number
                // to 6, otherwise it may be 9.
                int len = 9;

                if (!string.IsNullOrWhiteSpace(ImbMailerIdEntry.Text))
                {
                    len = ImbMailerIdEntry.Text.Length == 9 ? 6 : 9;
                }

                ImbSerialNumberEntry.Text = StripNonDigits(eventArgs.NewTextValue, len);

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    obj.ImbSerialNumber = ImbSerialNumberEntry.Text ?? (len == 9 ? "000000000" : "000000");
                    RefreshCanvas();
                }
            }
            finally
            {
                _isStripping = false;
            }
        }

        private void ImbBarcodeIdEntryUnfocused(object sender, FocusEventArgs e)
        {
            // When the field is left blank, it is filled with zeros so the object never keeps an
            // empty value.
            if (string.IsNullOrWhiteSpace(ImbBarcodeIdEntry.Text))
            {
                ImbBarcodeIdEntry.Text = "00";

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    obj.ImbBarcodeId = ImbBarcodeIdEntry.Text ?? "00";
                    RefreshCanvas();
                }
            }
        }

        private void ImbServiceTypeEntryUnfocused(object sender, FocusEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ImbServiceTypeEntry.Text))
            {
                ImbServiceTypeEntry.Text = "000";

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    obj.ImbServiceType = ImbServiceTypeEntry.Text ?? "000";
                    RefreshCanvas();
                }
            }
        }

        private void ImbMailerIdEntryUnfocused(object sender, FocusEventArgs e)
        {
            // The zero fill must match the length allowed while typing, so the serial field is
            // checked the same way as in ImbMailerIdEntryChanged.
            int len = 9;

            if (!string.IsNullOrWhiteSpace(ImbSerialNumberEntry.Text))
            {
                len = ImbSerialNumberEntry.Text.Length == 9 ? 6 : 9;
            }

            if (string.IsNullOrWhiteSpace(ImbMailerIdEntry.Text))
            {
                // Setting Text here also raises ImbMailerIdEntryChanged, which passes the zeros
                // through its own filter.
                ImbMailerIdEntry.Text = len == 9 ? "000000000" : "000000";

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    obj.ImbMailerId = ImbMailerIdEntry.Text ?? (len == 9 ? "000000000" : "000000");
                    RefreshCanvas();
                }
            }
        }

        private void ImbSerialNumberEntryUnfocused(object sender, FocusEventArgs e)
        {
            // Mirrors ImbMailerIdEntryUnfocused: a 9-character mailer ID means the serial is
            // filled with six zeros instead of nine.
            int len = 9;

            if (!string.IsNullOrWhiteSpace(ImbMailerIdEntry.Text))
            {
                len = ImbMailerIdEntry.Text.Length == 9 ? 6 : 9;
            }

            if (string.IsNullOrWhiteSpace(ImbSerialNumberEntry.Text))
            {
                ImbSerialNumberEntry.Text = len == 9 ? "000000000" : "000000";

                if (_viewModel.SelectedObject is AddressLabelObject obj)
                {
                    obj.ImbSerialNumber = ImbSerialNumberEntry.Text ?? (len == 9 ? "000000000" : "000000");
                    RefreshCanvas();
                }
            }
        }
    }
}
