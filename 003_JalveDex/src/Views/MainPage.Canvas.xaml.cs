/*
 * Builds the label-editing canvas for the main page and keeps the property panels in step with the
 * selected object. UpdatePropertyPanelVisibility hides every panel, then shows and fills only the
 * panel that matches the selected object's type, then redraws the canvas. RefreshCanvas empties
 * the objects container and rebuilds it from the current label. It sizes the container by zoom,
 * sets the corner shape, adds the optional grid and margin guides, and then adds one view per
 * object in ZIndex order through CreateObjectView. CreateObjectView wraps each object's content in
 * a dashed selection border and a resizable container. It then subscribes a PropertyChanged
 * handler that updates that view in place, and the weak table makes a rebuild swap the object's
 * previous handler for the new one.
 */
using JalveDex.Models;
using JalveDex.CustomViews;
using JalveDex.Services;
using Microsoft.Maui.Controls.Shapes;

namespace JalveDex.Views;

#pragma warning disable CA1416 // Suppress platform compatibility warnings

public partial class MainPage : ContentPage
{
    private void UpdatePropertyPanelVisibility()
    {
        // Each branch below only turns its own panel on, so hiding them all first is what keeps a
        // single panel visible. When nothing is selected, or the type matches no branch, every
        // panel stays hidden and the canvas is not redrawn here.
        HideAllPropertyPanels();

        if (_viewModel.SelectedObject is TextLabelObject textObj)
        {
            TextPropertiesPanel.IsVisible = true;
            TextContentEditor.Text = textObj.Content;

            FontPicker.SelectedItem = textObj.FontFamily;
            // The size is cast to int before being matched against the picker's items, so a size
            // of 10.7 selects the entry 10.
            FontSizePicker.SelectedItem = (int)textObj.FontSize;

            UpdateTextStyleButton(BoldButton, textObj.IsBold);
            UpdateTextStyleButton(ItalicButton, textObj.IsItalic);
            UpdateTextStyleButton(UnderlineButton, textObj.IsUnderline);
            UpdateTextAlignmentButtons(textObj.TextAlignment);

            LetterSpacingSlider.Value = textObj.LetterSpacing;
            // Zero is shown as a word, and any other value is shown with one decimal: a spacing of
            // 3 reads "3.0px".
            LetterSpacingValueLabel.Text = textObj.LetterSpacing == 0 ? "Normal (0px)" : $"{textObj.LetterSpacing:F1}px";

            UpdateOrientationButtons(textObj.IsVertical);
            UpdateRotationButtons(textObj.Rotation);

            TextColorPreview.Color = textObj.TextColor;
            TextBackgroundPreview.Color = textObj.BackgroundColor;

            ShowTextBorderSwitch.IsToggled = textObj.ShowBorder;

            UpdatePositionSizePanel(textObj);
            RefreshCanvas();
        }
        else if (_viewModel.SelectedObject is BarcodeLabelObject barcodeObj)
        {
            // Use the new BarcodeSettingsView component
            if (BarcodeSettingsView.Content is BarcodeSettingsView barcodeSettingsView)
            {
                // The name BarcodeSettingsView refers here to a host whose Content may already
                // hold a BarcodeSettingsView instance, and in that case the existing settings view
                // is only refreshed with the current selection.
                barcodeSettingsView.RefreshSettings();
            }
            else
            {
                // Create new instance if not exists
                var newBarcodeSettingsView = new BarcodeSettingsView(_viewModel, this, _barcodeService);
                // On the first barcode selection the settings view is created, placed in the host
                // and handed to the view model, so later selections reuse that same instance.
                BarcodeSettingsView.Content = newBarcodeSettingsView;
                // Store reference in the view model
                _viewModel.SetBarcodeSettingsView(newBarcodeSettingsView);
            }
            // The host is made visible in both cases, because HideAllPropertyPanels may have
            // hidden it.
            BarcodeSettingsView.IsVisible = true;

            UpdatePositionSizePanel(barcodeObj);
            RefreshCanvas();
        }
        else if (_viewModel.SelectedObject is AddressLabelObject addressObj)
        {
            AddressPropertiesPanel.IsVisible = true;

            // Set Intelligent-Mail Barcode properties
            IntelligentMailBarcodeSwitch.IsToggled = addressObj.ShowIntelligentMailBarcode;
            ImbBarcodeIdEntry.Text = addressObj.ImbBarcodeId;
            ImbServiceTypeEntry.Text = addressObj.ImbServiceType;
            ImbMailerIdEntry.Text = addressObj.ImbMailerId;
            ImbSerialNumberEntry.Text = addressObj.ImbSerialNumber;
            ImbAutoIncrementSwitch.IsToggled = addressObj.ImbAutoIncrementSerial;
            // The tracking fields and the position buttons only appear while the Intelligent-Mail
            // barcode is switched on.
            ImbTrackingFieldsSection.IsVisible = addressObj.ShowIntelligentMailBarcode;

            // Update ImB position section visibility
            BarcodePositionButtonsContainer.IsVisible = addressObj.ShowIntelligentMailBarcode;
            // Highlights the above/below button that matches BarcodeAbove.
            UpdateAddressBarcodePositionButtons(addressObj.BarcodeAbove);

            // Set text formatting properties
            AddressFontPicker.SelectedItem = addressObj.FontFamily;
            AddressFontSizePicker.SelectedItem = (int)addressObj.FontSize;

            UpdateAddressStyleButton(AddressBoldButton, addressObj.IsBold);
            UpdateAddressStyleButton(AddressItalicButton, addressObj.IsItalic);
            UpdateAddressStyleButton(AddressUnderlineButton, addressObj.IsUnderline);
            UpdateAddressAlignmentButtons(addressObj.TextAlignment);

            // Set Line Spacing
            AddressLineSpacingPicker.SelectedItem = addressObj.LineSpacingOption;

            UpdateAddressRotationButtons(addressObj.Rotation);

            UpdatePositionSizePanel(addressObj);
            RefreshCanvas();
        }
        else if (_viewModel.SelectedObject is ImageLabelObject imageObj)
        {
            ImagePropertiesPanel.IsVisible = true;
            MaintainAspectRatioCheckBox.IsChecked = imageObj.MaintainAspectRatio;

            // Show image info if an image is loaded
            if (imageObj.ImageSource != null && !string.IsNullOrEmpty(imageObj.ImagePath))
            {
                ImageInfoPanel.IsVisible = true;
                // Only the file name is shown, with any directory part removed.
                ImageFileNameLabel.Text = System.IO.Path.GetFileName(imageObj.ImagePath);
                // F0 rounds the original and current sizes to whole pixels for display.
                ImageDimensionsLabel.Text = $"Original: {imageObj.OriginalWidth:F0} px {imageObj.OriginalHeight:F0} px";
                ImageCurrentSizeLabel.Text = $"Current: {imageObj.Width:F0} px {imageObj.Height:F0} px";
            }
            else
            {
                ImageInfoPanel.IsVisible = false;
            }

            UpdatePositionSizePanel(imageObj);
            RefreshCanvas();
        }
        else if (_viewModel.SelectedObject is ShapeLabelObject shapeObj)
        {
            ShapePropertiesPanel.IsVisible = true;

            ShapeTypePicker.SelectedItem = shapeObj.ShapeType;
            StrokeWidthEntry.Text = shapeObj.StrokeWidth.ToString();
            // Each colour is shown twice: as hex text in the entry and as a swatch in the preview.
            FillColorEntry.Text = ColorPickerPopup.ColorToHex(shapeObj.FillColor);
            StrokeColorEntry.Text = ColorPickerPopup.ColorToHex(shapeObj.StrokeColor);
            FillColorPreview.BackgroundColor = shapeObj.FillColor;
            StrokeColorPreview.BackgroundColor = shapeObj.StrokeColor;

            UpdatePositionSizePanel(shapeObj);
            RefreshCanvas();
        }
        else if (_viewModel.SelectedObject is CounterLabelObject counterObj)
        {
            CounterPropertiesPanel.IsVisible = true;

            CounterStartEntry.Text = counterObj.StartValue.ToString();
            CounterIncrementEntry.Text = counterObj.Increment.ToString();
            CounterLabelsPerNumberPicker.SelectedItem = counterObj.LabelsPerNumber;
            CounterFormatPicker.SelectedItem = counterObj.FormatOption;
            CounterPrefixEntry.Text = counterObj.Prefix;
            CounterSuffixEntry.Text = counterObj.Suffix;
            UpdateCounterAlignmentButtons(counterObj.TextAlignment);
            // Refreshes the sample output built from the counter's start, increment, format,
            // prefix and suffix.
            UpdateCounterPreview(counterObj);
            UpdatePositionSizePanel(counterObj);
            RefreshCanvas();
        }
        else if (_viewModel.SelectedObject is DateTimeLabelObject dateTimeObj)
        {
            DateTimePropertiesPanel.IsVisible = true;

            DateFormatPicker.SelectedItem = dateTimeObj.DateFormat;
            UpdateAutoUpdateButtons(dateTimeObj.UseCurrentDateTime);
            UpdateDateTimeAlignmentButtons(dateTimeObj.TextAlignment);
            UpdatePositionSizePanel(dateTimeObj);
            RefreshCanvas();
        }
    }

    /// <summary>
    /// Redraws the whole canvas from scratch, so every call discards all previous child views.
    /// </summary>
    public void RefreshCanvas()
    {
        // Clearing happens before the null checks, so a missing label or size leaves an empty
        // canvas instead of stale objects.
        ObjectsContainer.Children.Clear();

        if (_viewModel.CurrentLabel == null)
        {
            return;
        }

        var labelSize = _viewModel.CurrentLabel.Size;
        if (labelSize == null) return;

        var zoom = _viewModel.ZoomLevel;

        // Label dimensions are in pixels at zoom 1, so a 400x200 label at zoom 1.5 requests a
        // 600x300 container.
        ObjectsContainer.WidthRequest = labelSize.WidthPixels * zoom;
        ObjectsContainer.HeightRequest = labelSize.HeightPixels * zoom;

        // Apply rounded corners to the canvas based on label size's corner radius
        if (labelSize.CornerRadius > 0)
        {
            // The corner radius is applied as given and is not multiplied by zoom.
            LabelCanvas.StrokeShape = new RoundRectangle
            {
                CornerRadius = (float)labelSize.CornerRadius
            };
        }
        else
        {
            // An explicit zero-radius shape clears the rounded corners left over from a previously
            // shown label.
            LabelCanvas.StrokeShape = new RoundRectangle
            {
                CornerRadius = 0
            };
        }

        // Draw grid if visible
        var gridSettings = GridSettingsService.Instance.Settings;
        if (gridSettings.ShowGrid)
        {
            // The grid is added before any object, so it is drawn beneath them.
            AddGridOverlay(labelSize, zoom, gridSettings.GridSizePixels);
        }

        // Draw margin guides if margins are set
        if (labelSize.MarginTop > 0 || labelSize.MarginBottom > 0 ||
            labelSize.MarginLeft > 0 || labelSize.MarginRight > 0)
        {
            AddMarginGuides(labelSize, zoom);
        }

        // Sort objects by Z-index to render them in the correct order
        var sortedObjects = _viewModel.CurrentLabel.Objects.OrderBy(o => o.ZIndex);
        // OrderBy is a stable sort, so objects with equal ZIndex keep their list order. Children
        // added later are drawn on top, which puts the highest ZIndex in front.
        foreach (var obj in sortedObjects)
        {
            var objectView = CreateObjectView(obj, zoom);
            ObjectsContainer.Children.Add(objectView);
        }
    }

    /// <summary>
    /// The pattern accepts digits with at most one decimal point, such as "12", "12.", ".5" or ".".
    /// Input like "1a" or "-3" makes the entry revert to its previous text, and empty text is
    /// accepted so the field can be cleared.
    /// </summary>
    private void DecimalEntryValidation(string newValue, string oldValue, Entry entry)
    {
        if (string.IsNullOrEmpty(newValue))
        {
            return; // Allow empty value
        }

        // Allow only numbers and decimal point
        var isValid = System.Text.RegularExpressions.Regex.IsMatch(newValue, @"^[0-9]*\.?[0-9]*$");

        if (!isValid)
        {
            // Restore old value if it doesn't fit the decimal format
            entry.Text = oldValue;
        }
        else if (newValue.Count(c => c == '.') > 1)
        {
            // Prevent multiple decimal points
            entry.Text = oldValue;
        }
    }

    private void AddGridOverlay(LabelSize size, double zoom, double gridSizePixels)
    {
        // The drawable receives the unscaled canvas size together with the zoom, and does its own
        // scaling for the grid spacing.
        var gridDrawable = new GridDrawable
        {
            CanvasWidth = size.WidthPixels,
            CanvasHeight = size.HeightPixels,
            GridSizePixels = gridSizePixels,
            Zoom = zoom
        };

        // InputTransparent lets taps pass through the grid to the object views beneath it.
        var gridView = new GraphicsView
        {
            Drawable = gridDrawable,
            WidthRequest = size.WidthPixels * zoom,
            HeightRequest = size.HeightPixels * zoom,
            InputTransparent = true // Don't capture touch events
        };

        // The grid covers the whole canvas from the origin.
        AbsoluteLayout.SetLayoutBounds(gridView, new Rect(0, 0, size.WidthPixels * zoom, size.HeightPixels * zoom));

        ObjectsContainer.Children.Add(gridView);
    }

    /// <summary>
    /// Draws one dashed light-gray line for each margin greater than zero. Each line is positioned
    /// in canvas coordinates scaled by zoom: with a height of 200 px, a bottom margin of 10 px and
    /// zoom 2, the bottom line sits at y = (200 - 10) * 2 = 380.
    /// </summary>
    private void AddMarginGuides(LabelSize size, double zoom)
    {
        var guideColor = Color.FromArgb("#E0E0E0"); // Light gray for guides
        // All four lines share this dash pattern of 4 units drawn and 4 units skipped.
        var dashArray = new DoubleCollection { 4, 4 };

        // Top margin line
        if (size.MarginTop > 0)
        {
            var topLine = new Line
            {
                Stroke = new SolidColorBrush(guideColor),
                StrokeThickness = 1,
                StrokeDashArray = dashArray,
                X1 = 0,
                Y1 = size.MarginTopPixels * zoom,
                X2 = size.WidthPixels * zoom,
                Y2 = size.MarginTopPixels * zoom
            };
            // Each line gets bounds covering the whole canvas, so its X1/Y1/X2/Y2 values act as
            // canvas coordinates.
            AbsoluteLayout.SetLayoutBounds(topLine, new Rect(0, 0, size.WidthPixels * zoom, size.HeightPixels * zoom));
            ObjectsContainer.Children.Add(topLine);
        }

        // Bottom margin line
        if (size.MarginBottom > 0)
        {
            var bottomLine = new Line
            {
                Stroke = new SolidColorBrush(guideColor),
                StrokeThickness = 1,
                StrokeDashArray = dashArray,
                X1 = 0,
                Y1 = (size.HeightPixels - size.MarginBottomPixels) * zoom,
                X2 = size.WidthPixels * zoom,
                Y2 = (size.HeightPixels - size.MarginBottomPixels) * zoom
            };
            AbsoluteLayout.SetLayoutBounds(bottomLine, new Rect(0, 0, size.WidthPixels * zoom, size.HeightPixels * zoom));
            ObjectsContainer.Children.Add(bottomLine);
        }

        // Left margin line
        if (size.MarginLeft > 0)
        {
            var leftLine = new Line
            {
                Stroke = new SolidColorBrush(guideColor),
                StrokeThickness = 1,
                StrokeDashArray = dashArray,
                X1 = size.MarginLeftPixels * zoom,
                Y1 = 0,
                X2 = size.MarginLeftPixels * zoom,
                Y2 = size.HeightPixels * zoom
            };
            AbsoluteLayout.SetLayoutBounds(leftLine, new Rect(0, 0, size.WidthPixels * zoom, size.HeightPixels * zoom));
            ObjectsContainer.Children.Add(leftLine);
        }

        // Right margin line
        if (size.MarginRight > 0)
        {
            var rightLine = new Line
            {
                Stroke = new SolidColorBrush(guideColor),
                StrokeThickness = 1,
                StrokeDashArray = dashArray,
                X1 = (size.WidthPixels - size.MarginRightPixels) * zoom,
                Y1 = 0,
                X2 = (size.WidthPixels - size.MarginRightPixels) * zoom,
                Y2 = size.HeightPixels * zoom
            };
            AbsoluteLayout.SetLayoutBounds(rightLine, new Rect(0, 0, size.WidthPixels * zoom, size.HeightPixels * zoom));
            ObjectsContainer.Children.Add(rightLine);
        }
    }

    // The change handler of each object's current canvas view, removed when the view is built again
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<LabelObject, System.ComponentModel.PropertyChangedEventHandler> _objectViewHandlers = new();

    /// <summary>
    /// Picks a content builder by the object's runtime type, wraps the result in a selection
    /// border, and places that border inside a resizable container. The container is what
    /// RefreshCanvas adds to the canvas.
    /// </summary>
    private View CreateObjectView(LabelObject obj, double zoom)
    {
        View content;

        if (obj is TextLabelObject textObj)
        {
            content = CreateTextObjectView(textObj, zoom);
        }
        else if (obj is BarcodeLabelObject barcodeObj)
        {
            content = CreateBarcodeObjectView(barcodeObj, zoom);
        }
        else if (obj is ImageLabelObject imageObj)
        {
            content = CreateImageObjectView(imageObj, zoom);
        }
        else if (obj is ShapeLabelObject shapeObj)
        {
            content = CreateShapeObjectView(shapeObj, zoom);
        }
        else if (obj is CounterLabelObject counterObj)
        {
            content = CreateCounterObjectView(counterObj, zoom);
        }
        else if (obj is DateTimeLabelObject dateTimeObj)
        {
            content = CreateDateTimeObjectView(dateTimeObj, zoom);
        }
        else if (obj is AddressLabelObject addressObj)
        {
            content = CreateAddressObjectView(addressObj, zoom);
        }
        else
        {
            // Object types with no builder still appear on the canvas, shown as a plain "Unknown"
            // label.
            content = new Label { Text = "Unknown" };
        }

        // The border carries the selection look (a dashed orange stroke of 2 when selected, an
        // invisible zero-width stroke otherwise) and the object's rotation around its centre.
        var border = new Border
        {
            Content = content,
            StrokeThickness = obj.IsSelected ? 2 : 0,
            Stroke = obj.IsSelected ? Color.FromArgb("#D97D4E") : Colors.Transparent,
            StrokeDashArray = new DoubleCollection { 4, 2 },
            BackgroundColor = Colors.Transparent,
            Rotation = obj.Rotation,
            AnchorX = 0.5,
            AnchorY = 0.5
        };

        // This is the view that will be added to the canvas
        View finalView = CreateResizableContainer(obj, border, zoom);

        // Update selection appearance when IsSelected changes
        if (_objectViewHandlers.TryGetValue(obj, out var oldHandler))
            obj.PropertyChanged -= oldHandler;
        // The handler captures this build's border and container. Because any previous handler for
        // the object has just been unsubscribed, property changes only update the current view.
        System.ComponentModel.PropertyChangedEventHandler handler = (s, e) =>
        {
            if (e.PropertyName == nameof(LabelObject.IsSelected))
            {
                // Selection changes restyle the existing border without rebuilding the canvas.
                border.Stroke = obj.IsSelected ? Color.FromArgb("#D97D4E") : Colors.Transparent;
                border.StrokeThickness = obj.IsSelected ? 2 : 0;

                // Update resize handles visibility
                if (finalView is AbsoluteLayout layout && layout.Children.Count > 0)
                {
                    // Check if it's the resize container's layout
                    var firstChild = layout.Children[0];
                    // The resize handles live in the first child of the container, and that child
                    // must itself be an AbsoluteLayout for their visibility to be updated.
                    if (firstChild is AbsoluteLayout innerLayout)
                    {
                        UpdateResizeHandlesVisibility(innerLayout, obj.IsSelected);
                    }
                }
            }
            else if (e.PropertyName == nameof(LabelObject.X) ||
                     e.PropertyName == nameof(LabelObject.Y) ||
                     e.PropertyName == nameof(LabelObject.Width) ||
                     e.PropertyName == nameof(LabelObject.Height))
            {
                // Update the position of the view when position/size properties change
                var currentZoom = _viewModel.ZoomLevel;
                // Position and size are rescaled with the zoom read at event time, not the zoom
                // captured at build time: X = 50 at zoom 2 places the view at 100.
                var posX = obj.X * currentZoom;
                var posY = obj.Y * currentZoom;
                var objWidth = obj.Width * currentZoom;
                var objHeight = obj.Height * currentZoom;

                if (finalView is AbsoluteLayout layout)
                {
                    // Moves and resizes the outer container to match the object's new position and
                    // size.
                    AbsoluteLayout.SetLayoutBounds(layout, new Rect(posX, posY, objWidth, objHeight));

                    // Update the inner layout that contains the resize handles
                    if (layout.Children.Count > 0 && layout.Children[0] is AbsoluteLayout innerLayout)
                    {
                        innerLayout.WidthRequest = objWidth;
                        innerLayout.HeightRequest = objHeight;
                        // The inner layout is resized to match the container, and the handles are
                        // then moved to its new edges.
                        AbsoluteLayout.SetLayoutBounds(innerLayout, new Rect(0, 0, objWidth, objHeight));

                        // Update handle positions to match new size
                        UpdateResizeHandlePositions(innerLayout, objWidth, objHeight);
                    }
                }
            }
            else if (e.PropertyName == nameof(LabelObject.Rotation))
            {
                // Update the container rotation
                if (finalView is AbsoluteLayout layout && layout.Children.Count > 0)
                {
                    if (layout.Children[0] is AbsoluteLayout innerLayout)
                    {
                        // Rotation changes are applied to the inner layout, while the rotation set
                        // at build time is on the border.
                        innerLayout.Rotation = obj.Rotation;
                    }
                }
            }
        };
        // Storing the handler lets the next build of this object's view unsubscribe it. The table
        // holds its keys weakly, so an entry does not keep a removed object alive.
        _objectViewHandlers.AddOrUpdate(obj, handler);
        obj.PropertyChanged += handler;

        // The caller adds the returned container to the canvas.
        return finalView;
    }

}
