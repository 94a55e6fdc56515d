/*
 * Wires the property side panel's controls to the label being edited and to the object selected on
 * the canvas. Most handlers read _viewModel.SelectedObject only when their event fires, so
 * handlers set up once serve whichever object is selected later. Each such handler checks the
 * selection against the object kind its control belongs to (text, address, image, shape, counter
 * or date/time) and does nothing for any other kind. A matching handler writes the control's value
 * into the model object, updates the sibling controls that mirror that state, and usually calls
 * RefreshCanvas so the drawing follows the model. Decimal entries pass each change to
 * DecimalEntryValidation and commit or restore their value when focus leaves, while pickers act
 * through their ItemTappedCommand.
 */
using JalveDex.CustomViews;
using JalveDex.Models;
using JalveDex.Services;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Only registers handlers, so it should run once per page: each += below adds another handler
    /// on every call, which would apply and redraw each change more than once, while the
    /// ItemTappedCommand assignments would just be replaced.
    /// </summary>
    private void SetupPropertyPanelHandlers()
    {
        //Picker/Editor controls
        ScreenNavigationPicker.ItemTappedCommand = new Command(async param =>
        {
            // The tapped screen is read from SelectedItem, not from the command parameter; a null
            // or non-string selection triggers no navigation.
            if (ScreenNavigationPicker.SelectedItem is string selectedScreen)
            {
                await HandleScreenNavigation(selectedScreen);
            }
        });

        //Editors
        TextContentEditor.TextChanged += (s, e) =>
        {
            // The editor text is pushed into the model on every change, but only while a text
            // object is selected; with any other selection the typing is not stored.
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                // A null editor text becomes an empty string, so Content is never set to null.
                var text = TextContentEditor.Text ?? string.Empty;
               
                // Normalize line endings
                text = text.Replace("\r\n", "\n").Replace("\r", "\n");
                
                // Content receives text whose CRLF pairs and lone CRs have both become LF. CRLF is
                // replaced first, so "a\r\nb\rc" yields "a\nb\nc"; in the other order each CRLF
                // would turn into two line breaks.
                textObj.Content = text;
                RefreshCanvas();
            }
        };

        //Label Entries
        entryLabelMarginTop.TextChanged += (s, e) =>
        {
            // Each decimal entry passes its new text, its previous text and itself to the shared
            // DecimalEntryValidation on every change. Writing the number into the model is
            // separate, and is done on Unfocused by the entries that have such a handler below.
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelMarginTop);
        };

        entryLabelMarginBottom.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelMarginBottom);
        };

        entryLabelMarginLeft.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelMarginLeft);
        };

        entryLabelMarginRight.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelMarginRight);
        };

        LabelHeightEntry.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, LabelHeightEntry);
        };

        LabelHeightEntry.Unfocused += (s, e) =>
        {
            // When the height entry loses focus, blank, unparsable, zero or negative text is
            // replaced with the label's current height. A valid positive number is left as typed,
            // and nothing is written to the model here.
            if (s is Entry entry)
            {
                if (string.IsNullOrWhiteSpace(entry.Text) || !double.TryParse(entry.Text, out var value) || value <= 0)
                {
                    // Without a current label and size there is nothing to restore from, so the
                    // rejected text stays in the entry.
                    if (_viewModel?.CurrentLabel?.Size != null)
                    {
                        // The stored height is in inches and is shown in millimetres when
                        // EditUseMetric is set, at 25.4 mm per inch with two decimals. A 2-inch
                        // label shows 50.80 in metric and 2.00 otherwise.
                        entry.Text = _viewModel.EditUseMetric
                            ? (_viewModel.CurrentLabel.Size.HeightInches * 25.4).ToString("F2")
                            : _viewModel.CurrentLabel.Size.HeightInches.ToString("F2");
                    }
                }
            }
        };

        LabelWidthEntry.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, LabelWidthEntry);
        };

        LabelWidthEntry.Unfocused += (s, e) =>
        {
            if (s is Entry entry)
            {
                // Width follows the same rules as height: blank, unparsable or non-positive text
                // is replaced from the label's current width.
                if (string.IsNullOrWhiteSpace(entry.Text) || !double.TryParse(entry.Text, out var value) || value <= 0)
                {
                    if (_viewModel?.CurrentLabel?.Size != null)
                    {
                        // Uses WidthInches with the same conversion, so a 4-inch label shows
                        // 101.60 in metric and 4.00 otherwise.
                        entry.Text = _viewModel.EditUseMetric
                            ? (_viewModel.CurrentLabel.Size.WidthInches * 25.4).ToString("F2")
                            : _viewModel.CurrentLabel.Size.WidthInches.ToString("F2");
                    }
                }
            }
        };

        //Label object entries

        entryLabelObjectX.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelObjectX);
        };

        entryLabelObjectY.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelObjectY);
        };

        entryLabelObjectWidth.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelObjectWidth);
        };

        entryLabelObjectHeight.TextChanged += (s, e) =>
        {
            DecimalEntryValidation(e.NewTextValue, e.OldTextValue, entryLabelObjectHeight);
        };

        entryLabelObjectX.Unfocused += (s, e) =>
        {
            // The selection is read when focus leaves, so the typed value goes to whatever object
            // is selected at that moment. With no selection the entry text is left untouched.
            var obj = _viewModel.SelectedObject;
            if (obj == null) return;

            if (double.TryParse(entryLabelObjectX.Text, out var value))
            { 
                // The typed value is converted through DisplayToPixels before it is stored in X. X
                // and Y have no lower bound here, so negative positions are accepted.
                obj.X = DisplayToPixels(value);
                RefreshCanvas();
            }
            else
            {
                // Unparsable text is overwritten with the object's current X, converted for
                // display with three decimals, so the entry goes back to matching the model.
                entryLabelObjectX.Text = PixelsToDisplay(obj.X).ToString("F3");
            }
        };

        entryLabelObjectY.Unfocused += (s, e) =>
        {
            var obj = _viewModel.SelectedObject;
            if (obj == null) return;

            if (double.TryParse(entryLabelObjectY.Text, out var value))
            {
                obj.Y = DisplayToPixels(value);
                RefreshCanvas();
            }
            else
            {
                // Restores Y the same way as X when the text does not parse.
                entryLabelObjectY.Text = PixelsToDisplay(obj.Y).ToString("F3");
            }
        };

        entryLabelObjectWidth.Unfocused += (s, e) =>
        {
            var obj = _viewModel.SelectedObject;
            if (obj == null) return;

            if (double.TryParse(entryLabelObjectWidth.Text, out var value))
            {
                // The 20 minimum is checked on the converted value returned by DisplayToPixels,
                // not on the number typed. A value below it is not clamped to 20; the entry is
                // reset to the current width and the model is left unchanged.
                double newWidth = DisplayToPixels(value);

                // Enforce minimum width of 20 pixels
                if (newWidth >= 20)
                {
                    obj.Width = newWidth;
                    RefreshCanvas();
                }
                else
                {
                    entryLabelObjectWidth.Text = PixelsToDisplay(obj.Width).ToString("F3");
                }
            }
            else
            {
                entryLabelObjectWidth.Text = PixelsToDisplay(obj.Width).ToString("F3");
            }
        };

        entryLabelObjectHeight.Unfocused += (s, e) =>
        {
            var obj = _viewModel.SelectedObject;
            if (obj == null) return;

            if (double.TryParse(entryLabelObjectHeight.Text, out var value))
            {
                // Height uses the same 20 floor and the same restore-instead-of-clamp rule as
                // width.
                double newHeight = DisplayToPixels(value);

                // Enforce minimum height of 20 pixels
                if (newHeight >= 20)
                {
                    obj.Height = newHeight;
                    RefreshCanvas();
                }
                else
                {
                    entryLabelObjectHeight.Text = PixelsToDisplay(obj.Height).ToString("F3");
                }
            }
            else
            {
                entryLabelObjectHeight.Text = PixelsToDisplay(obj.Height).ToString("F3");
            }
        };

        // ==================== TEXT OBJECT CONTROLS SETUP ====================

        //Text font and size pickers
        FontPicker.ItemTappedCommand = new Command(param =>
        {
            // Both the selection and the picker's SelectedItem must match. A tapped item that is
            // not a string changes nothing, and the font name is stored as given.
            if (_viewModel.SelectedObject is TextLabelObject textObj && FontPicker.SelectedItem is string font)
            {
                textObj.FontFamily = font;
                RefreshCanvas();
            }
        });

        FontSizePicker.ItemTappedCommand = new Command(param => 
        {
            // The size must arrive as a boxed int; an item of any other numeric type fails the
            // pattern and is ignored.
            if (_viewModel.SelectedObject is TextLabelObject textObj && FontSizePicker.SelectedItem is int size)
            {
                textObj.FontSize = size;
                RefreshCanvas();
            }
        });

        // Style toggle buttons
        BoldButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                // Each style button flips the stored flag and then passes the new value to
                // UpdateTextStyleButton, so the button's look is derived from the model rather
                // than toggled separately. Without a text object selected, a click changes
                // neither.
                textObj.IsBold = !textObj.IsBold;
                UpdateTextStyleButton(BoldButton, textObj.IsBold);
                RefreshCanvas();
            }
        };

        ItalicButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                textObj.IsItalic = !textObj.IsItalic;
                UpdateTextStyleButton(ItalicButton, textObj.IsItalic);
                RefreshCanvas();
            }
        };

        UnderlineButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                textObj.IsUnderline = !textObj.IsUnderline;
                UpdateTextStyleButton(UnderlineButton, textObj.IsUnderline);
                RefreshCanvas();
            }
        };

        // Alignment buttons
        AlignLeftButton.Clicked += (s, e) => SetTextAlignment(TextAlignmentOption.Left);
        AlignCenterButton.Clicked += (s, e) => SetTextAlignment(TextAlignmentOption.Center);
        AlignRightButton.Clicked += (s, e) => SetTextAlignment(TextAlignmentOption.Right);

        // Letter spacing
        LetterSpacingSlider.ValueChanged += (s, e) =>
        {
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                // The slider value is copied unchanged into LetterSpacing and echoed in the
                // caption. Exactly 0 shows "Normal (0px)", while 1.26 shows "1.3px" through the F1
                // format.
                textObj.LetterSpacing = LetterSpacingSlider.Value;
                LetterSpacingValueLabel.Text = LetterSpacingSlider.Value == 0 ? "Normal (0px)" : $"{LetterSpacingSlider.Value:F1}px";

                RefreshCanvas();
            }
        };

        // Track feature usage once per drag of the slider
        LetterSpacingSlider.DragCompleted += (s, e) =>
        {
            // Usage is counted on DragCompleted rather than ValueChanged, so one drag adds 1
            // instead of one count per intermediate value. It is counted only while a text object
            // is selected.
            if (_viewModel.SelectedObject is TextLabelObject)
            {
                // The feature-usage service is looked up from MauiProgram.Services at the end of
                // each drag. If the provider or the service is absent, the null-conditional calls
                // skip the count.
                var zohoAnalyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
                zohoAnalyticsService?.IncrementFeatureUsage(FeatureUsageType.LetterSpacing, 1);
            }
        };

        // Orientation
        btnOrientationHorizontal.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                // Orientation buttons set an explicit value rather than flipping it, so clicking
                // the already active button only refreshes the buttons and redraws.
                textObj.IsVertical = false;
                UpdateOrientationButtons(false);
                RefreshCanvas();
            }
        };

        btnOrientationVertical.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                textObj.IsVertical = true;
                UpdateOrientationButtons(true);
                RefreshCanvas();
            }
        };

        // Rotation buttons
        Rotation0Button.Clicked += (s, e) => SetTextRotation(0);
        // Rotation is limited to the four quarter turns the buttons offer, and SetTextRotation
        // receives the angle in degrees.
        Rotation90Button.Clicked += (s, e) => SetTextRotation(90);
        Rotation180Button.Clicked += (s, e) => SetTextRotation(180);
        Rotation270Button.Clicked += (s, e) => SetTextRotation(270);

        // Show border switch
        ShowTextBorderSwitch.Toggled += (s, e) =>
        {
            if (_viewModel.SelectedObject is TextLabelObject textObj)
            {
                // The border flag is copied from IsToggled rather than flipped, so it always ends
                // up equal to the switch's state.
                textObj.ShowBorder = ShowTextBorderSwitch.IsToggled;
                RefreshCanvas();
            }
        };

        // Intelligent Mail Barcode switch
        IntelligentMailBarcodeSwitch.Toggled += (s, e) =>
        {
            if (_viewModel.SelectedObject is AddressLabelObject addrObj)
            {
                // The model flag, the tracking-fields section and the barcode position buttons are
                // all set from the same switch state, so those sections are visible only while the
                // barcode is on.
                addrObj.ShowIntelligentMailBarcode = IntelligentMailBarcodeSwitch.IsToggled;
                ImbTrackingFieldsSection.IsVisible = IntelligentMailBarcodeSwitch.IsToggled;
                BarcodePositionButtonsContainer.IsVisible = IntelligentMailBarcodeSwitch.IsToggled;
                RefreshCanvas();
            }
        };

        ImbAutoIncrementSwitch.Toggled += (s, e) =>
        {
            if (_viewModel.SelectedObject is AddressLabelObject addrObj)
            {
                // Only the flag is stored and no redraw happens, so moving this switch leaves the
                // canvas as it is.
                addrObj.ImbAutoIncrementSerial = ImbAutoIncrementSwitch.IsToggled;
            }
        };

        // Above passes true and Below passes false to SetAddressBarcodePosition.
        AddressBarcodeAboveButton.Clicked += (s, e) => SetAddressBarcodePosition(true);
        AddressBarcodeBelowButton.Clicked += (s, e) => SetAddressBarcodePosition(false);

        // ==================== ADDRESS OBJECT CONTROLS SETUP ====================

        // Address font and size pickers
        AddressFontPicker.ItemTappedCommand = new Command(param =>
        {
            // The address controls follow the same pattern as the text object controls, but act
            // only on AddressLabelObject and use the address-specific Set and Update helpers.
            if (_viewModel.SelectedObject is AddressLabelObject addrObj && AddressFontPicker.SelectedItem is string font)
            {
                addrObj.FontFamily = font;
                RefreshCanvas();
            }
        });

        AddressFontSizePicker.ItemTappedCommand = new Command(param =>
        {
            if (_viewModel.SelectedObject is AddressLabelObject addrObj && AddressFontSizePicker.SelectedItem is int size)
            {
                addrObj.FontSize = size;
                RefreshCanvas();
            }
        });

        // Style toggle buttons
        AddressBoldButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is AddressLabelObject addrObj)
            {
                addrObj.IsBold = !addrObj.IsBold;
                UpdateAddressStyleButton(AddressBoldButton, addrObj.IsBold);
                RefreshCanvas();
            }
        };

        AddressItalicButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is AddressLabelObject addrObj)
            {
                addrObj.IsItalic = !addrObj.IsItalic;
                UpdateAddressStyleButton(AddressItalicButton, addrObj.IsItalic);
                RefreshCanvas();
            }
        };

        AddressUnderlineButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is AddressLabelObject addrObj)
            {
                addrObj.IsUnderline = !addrObj.IsUnderline;
                UpdateAddressStyleButton(AddressUnderlineButton, addrObj.IsUnderline);
                RefreshCanvas();
            }
        };

        // Alignment buttons
        AddressAlignLeftButton.Clicked += (s, e) => SetAddressAlignment(TextAlignmentOption.Left);
        AddressAlignCenterButton.Clicked += (s, e) => SetAddressAlignment(TextAlignmentOption.Center);
        AddressAlignRightButton.Clicked += (s, e) => SetAddressAlignment(TextAlignmentOption.Right);

        // Line spacing
        AddressLineSpacingPicker.ItemTappedCommand = new Command(param =>
        {
            if (_viewModel.SelectedObject is AddressLabelObject addrObj && AddressLineSpacingPicker.SelectedItem is string spacing)
            {
                // The picker's name is kept in LineSpacingOption and mapped to a multiplier: Tight
                // 1.0, Normal 1.4, Loose 1.8. Any other string also gives 1.4, so after a tap
                // LineSpacing is always one of those three values.
                addrObj.LineSpacingOption = spacing;
                addrObj.LineSpacing = spacing switch
                {
                    "Tight" => 1.0,
                    "Normal" => 1.4,
                    "Loose" => 1.8,
                    _ => 1.4
                };
                RefreshCanvas();
            }
        });

        // Rotation buttons
        AddressRotation0Button.Clicked += (s, e) => SetAddressRotation(0);
        AddressRotation90Button.Clicked += (s, e) => SetAddressRotation(90);
        AddressRotation180Button.Clicked += (s, e) => SetAddressRotation(180);
        AddressRotation270Button.Clicked += (s, e) => SetAddressRotation(270);

        // ==================== IMAGE OBJECT CONTROLS SETUP ====================

        // Maintain aspect ratio checkbox
        MaintainAspectRatioCheckBox.CheckedChanged += (s, e) =>
        {
            if (_viewModel.SelectedObject is ImageLabelObject imgObj)
            {
                // Only the flag is stored before redrawing; the object's current Width and Height
                // are not recalculated here.
                imgObj.MaintainAspectRatio = MaintainAspectRatioCheckBox.IsChecked;
                RefreshCanvas();
            }
        };

        // Select image button
        SelectImageButton.Clicked += async (s, e) =>
        {
            // PickAsync returns null when the user cancels, which ends the handler without
            // touching the selected object.
            var result = await FilePicker.PickAsync(new PickOptions
            {
                FileTypes = FilePickerFileType.Images,
                PickerTitle = "Select an image"
            });

            if (result != null)
            {
                // The selection is checked after the picker closes, so if no image object is
                // selected by then, the chosen file is ignored.
                if (_viewModel.SelectedObject is ImageLabelObject imageObj)
                {
                    try
                    {
                        // Load the image bytes
                        using var stream = await result.OpenReadAsync();
                        // The file is copied completely into memory so the bytes remain available
                        // after the picker stream is gone. Both streams are disposed when the try
                        // block ends.
                        using var memoryStream = new MemoryStream();
                        await stream.CopyToAsync(memoryStream);
                        var imageBytes = memoryStream.ToArray();

                        imageObj.ImageBytes = imageBytes;
                        imageObj.ImagePath = result.FullPath;
                        // The factory builds a new MemoryStream over the same byte array each time
                        // it is called, so the image can be read more than once.
                        imageObj.ImageSource = ImageSource.FromStream(() => new MemoryStream(imageBytes));

                        // Get actual image dimensions
                        var (width, height) = await GetImageDimensionsAsync(imageBytes);
                        // If the measured size is zero in either direction, the original and
                        // display sizes keep their previous values, and the info labels show those
                        // values.
                        if (width > 0 && height > 0)
                        {
                            imageObj.OriginalWidth = width;
                            imageObj.OriginalHeight = height;

                            // Scale to fit nicely within label (max 80% of label size)
                            var maxSize = Math.Min(_viewModel.CurrentLabel!.Size.WidthPixels, _viewModel.CurrentLabel.Size.HeightPixels) * 0.8;
                            // Images larger than 80% of the label's shorter pixel side are scaled
                            // uniformly until their larger dimension fits. For a 400 x 300 label
                            // the limit is 240, so a 600 x 200 image gets scale min(0.4, 1.2) =
                            // 0.4 and becomes 240 x 80. Smaller images keep their pixel size.
                            if (width > maxSize || height > maxSize)
                            {
                                var scale = Math.Min(maxSize / width, maxSize / height);
                                imageObj.Width = width * scale;
                                imageObj.Height = height * scale;
                            }
                            else
                            {
                                imageObj.Width = width;
                                imageObj.Height = height;
                            }
                        }

                        // Show panel with all info
                        ImageInfoPanel.IsVisible = true;
                        // The captions are filled from the model after scaling, with both original
                        // and current sizes rounded to whole pixels.
                        ImageFileNameLabel.Text = Path.GetFileName(result.FullPath);
                        ImageDimensionsLabel.Text = $"Original: {imageObj.OriginalWidth:F0}  px — {imageObj.OriginalHeight:F0} px";
                        ImageCurrentSizeLabel.Text = $"Current: {imageObj.Width:F0}  px — {imageObj.Height:F0} px";

                        RefreshCanvas();
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading, measuring or sizing is shown in an alert.
                        // Properties assigned before the failure keep their new values.
                        await DisplayAlert("Error", $"Failed to load image: {ex.Message}", "OK");
                    }
                }
            }
        };

        // Reset to original size button
        ResetOriginalSizeButton.Clicked += (s, e) =>
        {
            // Reset needs known original dimensions, so it does nothing until an image with a
            // measurable size has been loaded.
            if (_viewModel.SelectedObject is ImageLabelObject imageObj && imageObj.OriginalWidth > 0 && imageObj.OriginalHeight > 0)
            {
                // Calculate the scaled size to fit nicely within the label (max 90% of label size)
                var maxSize = Math.Min(_viewModel.CurrentLabel!.Size.WidthPixels, _viewModel.CurrentLabel.Size.HeightPixels) * 0.9;
                // Reset uses a 90% limit rather than the 80% used on load. For a 400 x 300 label
                // the limit is 270, so a 600 x 200 image gets scale min(0.45, 1.35) = 0.45 and
                // becomes 270 x 90.
                if (imageObj.OriginalWidth > maxSize || imageObj.OriginalHeight > maxSize)
                {
                    // Scale down to fit while maintaining aspect ratio
                    var scale = Math.Min(maxSize / imageObj.OriginalWidth, maxSize / imageObj.OriginalHeight);
                    imageObj.Width = imageObj.OriginalWidth * scale;
                    imageObj.Height = imageObj.OriginalHeight * scale;
                }
                else
                {
                    // Use original size if it fits
                    imageObj.Width = imageObj.OriginalWidth;
                    imageObj.Height = imageObj.OriginalHeight;
                }

                // Only the current-size caption is updated; the file name and original-size
                // captions stay as they were.
                ImageCurrentSizeLabel.Text = $"Current: {imageObj.Width:F0} px — {imageObj.Height:F0} px";
                RefreshCanvas();
            }
        };

        // ==================== SHAPE OBJECT CONTROLS SETUP ====================

        // Shape type picker
        ShapeTypePicker.ItemTappedCommand = new Command(param =>
        {
            // Unlike the other pickers, this one reads the command parameter rather than
            // SelectedItem, so the tapped value must be passed in as a string.
            if (_viewModel.SelectedObject is ShapeLabelObject shapeObj && param is string shapeType)
            {
                shapeObj.ShapeType = shapeType;
                RefreshCanvas();
            }
        });

        // Stroke width entry
        StrokeWidthEntry.TextChanged += (s, e) =>
        {
            // Stroke width is stored on every change that parses as a double, with no range check.
            // Text that does not parse leaves the previous width in place.
            if (_viewModel.SelectedObject is ShapeLabelObject shapeObj && double.TryParse(StrokeWidthEntry.Text, out double width))
            {
                shapeObj.StrokeWidth = width;
                RefreshCanvas();
            }
        };

        // Fill color entry
        FillColorEntry.TextChanged += (s, e) =>
        {
            if (_viewModel.SelectedObject is ShapeLabelObject shapeObj)
            {
                // Use the custom HexToColor method from ColorPickerPopup
                var color = ColorPickerPopup.HexToColor(FillColorEntry.Text);
                // While typing, a Transparent result is applied only when the text is exactly
                // "#00000000" or "transparent", so other text that converts to Transparent does
                // not clear the fill or its preview. The canvas is redrawn only when focus leaves.
                if (color != Colors.Transparent || FillColorEntry.Text == "#00000000" || FillColorEntry.Text == "transparent")
                {
                    shapeObj.FillColor = color;
                    FillColorPreview.BackgroundColor = color;
                }
            }
        };

        FillColorEntry.Unfocused += (s, e) =>
        {
            if (_viewModel.SelectedObject is ShapeLabelObject shapeObj)
            {
                var color = ColorPickerPopup.HexToColor(FillColorEntry.Text);
                // When focus leaves, the converted color is applied without that filter and the
                // canvas is redrawn.
                shapeObj.FillColor = color;
                FillColorPreview.BackgroundColor = color;
                RefreshCanvas();
            }
        };

        // Stroke color entry
        StrokeColorEntry.TextChanged += (s, e) =>
        {
            if (_viewModel.SelectedObject is ShapeLabelObject)
            {
                // Use the custom HexToColor method from ColorPickerPopup
                var color = ColorPickerPopup.HexToColor(StrokeColorEntry.Text);
                // Typing a stroke color only updates the preview swatch. The shape's StrokeColor
                // changes only on Unfocused or through the picker popup.
                StrokeColorPreview.BackgroundColor = color;
            }
        };

        StrokeColorEntry.Unfocused += (s, e) =>
        {
            if (_viewModel.SelectedObject is ShapeLabelObject shapeObj)
            {
                var color = ColorPickerPopup.HexToColor(StrokeColorEntry.Text);
                shapeObj.StrokeColor = color;
                StrokeColorPreview.BackgroundColor = color;
                RefreshCanvas();
            }
        };

        // Fill color picker button
        FillColorPickerButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is not ShapeLabelObject shapeObj)
                return;

            // The popup opens with the current fill color and is added to MainGrid spanning three
            // rows; its OnClosed handler removes it again.
            var picker = new ColorPickerPopup(shapeObj.FillColor);
            Grid.SetRowSpan(picker, 3);
            MainGrid.Children.Add(picker);
            // The closure keeps the shape that was selected when the popup opened, so the chosen
            // color goes to that shape even if the selection has changed since. A null color only
            // removes the popup.
            picker.OnClosed += (Color color) =>
            {
                MainGrid.Children.Remove(picker);
                if (color is not null)
                {
                    shapeObj.FillColor = color;
                    // Setting the entry text can raise FillColorEntry.TextChanged, whose handler
                    // then applies the same color again to whatever shape is selected.
                    FillColorEntry.Text = ColorPickerPopup.ColorToHex(color);
                    FillColorPreview.BackgroundColor = color;
                    RefreshCanvas();
                }
            };
        };

        // Stroke color picker button
        StrokeColorPickerButton.Clicked += (s, e) =>
        {
            if (_viewModel.SelectedObject is not ShapeLabelObject shapeObj)
                return;

            // The stroke popup works like the fill popup, starting from and writing back to
            // StrokeColor, StrokeColorEntry and StrokeColorPreview.
            var picker = new ColorPickerPopup(shapeObj.StrokeColor);
            Grid.SetRowSpan(picker, 3);
            MainGrid.Children.Add(picker);
            picker.OnClosed += (Color color) =>
            {
                MainGrid.Children.Remove(picker);
                if (color is not null)
                {
                    shapeObj.StrokeColor = color;
                    StrokeColorEntry.Text = ColorPickerPopup.ColorToHex(color);
                    StrokeColorPreview.BackgroundColor = color;
                    RefreshCanvas();
                }
            };
        };

        // ==================== COUNTER OBJECT CONTROLS SETUP ====================

        // Counter start entry
        CounterStartEntry.TextChanged += (s, e) =>
        {
            // Changing the start value also resets CurrentValue to it, so editing the start
            // restarts the sequence. Unparsable text, such as an empty entry, changes nothing.
            if (_viewModel.SelectedObject is CounterLabelObject counterObj && int.TryParse(CounterStartEntry.Text, out int startValue))
            {
                counterObj.StartValue = startValue;
                counterObj.CurrentValue = startValue;
                UpdateCounterPreview(counterObj);
                RefreshCanvas();
            }
        };

        // Counter increment entry
        CounterIncrementEntry.TextChanged += (s, e) =>
        {
            if (_viewModel.SelectedObject is CounterLabelObject counterObj && int.TryParse(CounterIncrementEntry.Text, out int increment))
            {
                // The increment is stored without touching CurrentValue, and zero or negative
                // increments are accepted as typed.
                counterObj.Increment = increment;
                UpdateCounterPreview(counterObj);
                RefreshCanvas();
            }
        };

        // Labels per number picker
        CounterLabelsPerNumberPicker.ItemTappedCommand = new Command(param =>
        {
            if (_viewModel.SelectedObject is CounterLabelObject counterObj && CounterLabelsPerNumberPicker.SelectedItem is int labelsPerNumber)
            {
                // Values below 1 are raised to 1, so picking 0 stores 1 label per number.
                counterObj.LabelsPerNumber = Math.Max(1, labelsPerNumber);
                UpdateCounterPreview(counterObj);
                RefreshCanvas();
            }
        });

        // Counter format picker
        CounterFormatPicker.ItemTappedCommand = new Command(param =>
        {
            if (_viewModel.SelectedObject is CounterLabelObject counterObj && CounterFormatPicker.SelectedItem is string format)
            {
                counterObj.FormatOption = format;
                // The format is stored first because UpdateDigitsFromFormat is called after
                // FormatOption changes; swapping the two lines would run it before the new format
                // is set.
                counterObj.UpdateDigitsFromFormat();
                UpdateCounterPreview(counterObj);
                RefreshCanvas();
            }
        });

        // Counter prefix/suffix
        CounterPrefixEntry.TextChanged += (s, e) =>
        {
            if (_viewModel.SelectedObject is CounterLabelObject counterObj)
            {
                // A null entry text is stored as an empty prefix, so Prefix never receives null.
                counterObj.Prefix = CounterPrefixEntry.Text ?? "";
                UpdateCounterPreview(counterObj);
                RefreshCanvas();
            }
        };

        CounterSuffixEntry.TextChanged += (s, e) =>
        {
            if (_viewModel.SelectedObject is CounterLabelObject counterObj)
            {
                // The suffix gets the same null-to-empty handling as the prefix.
                counterObj.Suffix = CounterSuffixEntry.Text ?? "";
                UpdateCounterPreview(counterObj);
                RefreshCanvas();
            }
        };

        // Counter alignment
        CounterAlignLeftButton.Clicked += (s, e) => SetCounterAlignment(TextAlignmentOption.Left);
        CounterAlignCenterButton.Clicked += (s, e) => SetCounterAlignment(TextAlignmentOption.Center);
        CounterAlignRightButton.Clicked += (s, e) => SetCounterAlignment(TextAlignmentOption.Right);

        // Auto update buttons
        AutoUpdateYesButton.Clicked += (s, e) => SetAutoUpdate(true);
        // Yes maps to SetAutoUpdate(true) and No to SetAutoUpdate(false).
        AutoUpdateNoButton.Clicked += (s, e) => SetAutoUpdate(false);

        // ==================== DATE/TIME OBJECT CONTROLS SETUP ====================

        // Date format picker
        DateFormatPicker.ItemTappedCommand = new Command(param =>
        {
            if (_viewModel.SelectedObject is DateTimeLabelObject dtObj && DateFormatPicker.SelectedItem != null)
            {
                // Any selected item is stored through ToString; "MM/DD/YYYY" is used only when
                // ToString returns null.
                dtObj.DateFormat = DateFormatPicker.SelectedItem.ToString() ?? "MM/DD/YYYY";
                RefreshCanvas();
            }
        });

        // Date/Time alignment
        DateTimeAlignLeftButton.Clicked += (s, e) => SetDateTimeAlignment(TextAlignmentOption.Left);
        DateTimeAlignCenterButton.Clicked += (s, e) => SetDateTimeAlignment(TextAlignmentOption.Center);
        DateTimeAlignRightButton.Clicked += (s, e) => SetDateTimeAlignment(TextAlignmentOption.Right);

        //Printer pickers
        AvailablePrinterListPicker.ItemTappedCommand = new Command(param =>
        {
            // Printer items are PickerOption values with a string key and a PrinterInfo value.
            // Only the PrinterInfo reaches the view model, and the canvas is not redrawn.
            if (AvailablePrinterListPicker.SelectedItem is PickerOption<string, PrinterInfo> option)
            {
                _viewModel.SelectedPrinter = option.Value;
            }
        });

    }


}
