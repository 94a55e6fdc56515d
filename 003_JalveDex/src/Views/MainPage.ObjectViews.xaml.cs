/*
 * Builds the preview views that the label canvas shows for barcode, image, shape, counter,
 * date/time and address objects, and handles tapping and dragging those objects. Most view
 * builders multiply font sizes, padding and stroke widths by the zoom factor and wrap their
 * content in a Grid so a background fills the object's bounds. A tap saves the state of the
 * outgoing selection before selecting the new object, and for address objects it loads that
 * object's address list into the picker. A drag shares _draggedObject, _objectStartPosition,
 * _snapX and _snapY across the Started, Running and Completed/Canceled phases. During a drag,
 * screen offsets become label-pixel positions that are clamped to the print margins and snapped to
 * the grid or to snaplines.
 */
using JalveDex.Models;
using JalveDex.Services;
using Microsoft.Maui.Controls.Shapes;
using JalveDex.Core;
using LanreviaLogHandler;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Shows the barcode type, a fixed bar pattern, and either an error message or the encoded
    /// text, inside a pale panel. The bars never depend on the barcode data.
    /// </summary>
    private View CreateBarcodePlaceholder(BarcodeLabelObject obj, double zoom, string? errorMessage = null)
    {
        // Left maps to Start and Right maps to End. Any other value centres the panel. This
        // positions the whole stack inside its parent, not the text within the labels.
        var alignment = obj.Alignment switch
        {
            TextAlignmentOption.Left => LayoutOptions.Start,
            TextAlignmentOption.Right => LayoutOptions.End,
            _ => LayoutOptions.Center
        };

        var stack = new VerticalStackLayout
        {
            Padding = new Thickness(8 * zoom),
            Spacing = 4 * zoom,
            HorizontalOptions = alignment,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Color.FromArgb("#FFF8E1")
        };

        // Barcode type label
        stack.Add(new Label
        {
            Text = $"📊 {obj.BarcodeTypeDisplay}",
            FontSize = 10 * zoom,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Color.FromArgb("#FF8F00")
        });

        // Draw a simple barcode representation (alternating bars)
        var barsContainer = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 1
        };

        // Create a visual barcode pattern
        for (int i = 0; i < 20; i++)
        {
            // Even indices are black and odd ones are transparent gaps, so there are ten visible
            // bars. Widths cycle through 1, 2 and 3 units times zoom. For example, i = 4 at zoom 2
            // gives a black bar 2 × 2 = 4 wide and 60 tall.
            var bar = new BoxView
            {
                Color = i % 2 == 0 ? Colors.Black : Colors.Transparent,
                WidthRequest = (1 + (i % 3)) * zoom,
                HeightRequest = 30 * zoom
            };
            barsContainer.Add(bar);
        }
        stack.Add(barsContainer);

        // Barcode data text
        if (!string.IsNullOrEmpty(errorMessage))
        {
            // An error message takes precedence over the data text. The data text appears only
            // when there is no error, ShowHumanReadableText is set and BarcodeData is non-empty.
            // Otherwise no text line is added under the bars.
            stack.Add(new Label
            {
                Text = errorMessage,
                FontSize = 8 * zoom,
                TextColor = Colors.Red,
                HorizontalTextAlignment = TextAlignment.Center
            });
        }
        else if (obj.ShowHumanReadableText && !string.IsNullOrEmpty(obj.BarcodeData))
        {
            // CharacterSpacing is scaled by zoom, so the letter spacing keeps its proportion to
            // the zoomed font size.
            stack.Add(new Label
            {
                Text = obj.BarcodeData,
                FontSize = 10 * zoom,
                FontFamily = "Courier New",
                HorizontalTextAlignment = TextAlignment.Center,
                CharacterSpacing = obj.TextLetterSpacing * zoom,
            });
        }

        return stack;
    }

    /// <summary>
    /// Shows the object's image stretched or fitted to the object's bounds. If no image is
    /// available, it shows a dashed box with a prompt to select one.
    /// </summary>
    private View CreateImageObjectView(ImageLabelObject obj, double zoom)
    {
        var containerGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = Color.FromArgb("#F8F8F8")
        };

        // Display the actual image if available
        var imageSource = obj.ImageSource;
        // If a live ImageSource is missing but persisted bytes exist, a source is rebuilt from
        // them. The factory lambda creates a new MemoryStream from obj.ImageBytes each time the
        // image is loaded, so no single stream is consumed twice.
        if (imageSource == null && obj.ImageBytes is { Length: > 0 })
        {
            // Reconstruct ImageSource from persisted bytes (e.g. after document reload)
            imageSource = ImageSource.FromStream(() => new MemoryStream(obj.ImageBytes));
            // The rebuilt source is stored back on the object, so later redraws take the first
            // branch and skip the rebuild.
            obj.ImageSource = imageSource;
        }

        if (imageSource != null)
        {
            // With MaintainAspectRatio, AspectFit keeps proportions and may leave empty bands.
            // Without it, Fill stretches the image to the object's exact width and height.
            var image = new Image
            {
                Source = imageSource,
                Aspect = obj.MaintainAspectRatio ? Aspect.AspectFit : Aspect.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            containerGrid.Add(image);
        }
        else
        {
            // The dash pattern is 4 units drawn and 2 units skipped. The stroke and the spacing
            // here are not scaled by zoom; only the prompt's font size is.
            var placeholderBorder = new Border
            {
                Stroke = Color.FromArgb("#CCCCCC"),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                BackgroundColor = Color.FromArgb("#F0F0F0"),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            var placeholderStack = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 4
            };

            placeholderStack.Add(new Label
            {
                Text = "Click 'Select Image'",
                FontSize = 10 * zoom,
                TextColor = Color.FromArgb("#666666"),
                HorizontalTextAlignment = TextAlignment.Center
            });

            placeholderBorder.Content = placeholderStack;
            containerGrid.Add(placeholderBorder);
        }

        return containerGrid;
    }

    private View CreateShapeObjectView(ShapeLabelObject obj, double zoom)
    {
        // ShapeType is matched as an exact, case-sensitive string. Any unrecognised value falls
        // back to a plain Border with its default rectangular outline. The Rectangle case sets a
        // zero corner radius explicitly.
        View shapeView = obj.ShapeType switch
        {
            "Rectangle" => new Border
            {
                BackgroundColor = obj.FillColor,
                Stroke = new SolidColorBrush(obj.StrokeColor),
                StrokeThickness = obj.StrokeWidth * zoom,
                StrokeShape = new RoundRectangle
                {
                  CornerRadius = new CornerRadius(0),
                }
            },
            "Circle" => new Ellipse
            {
                Fill = new SolidColorBrush(obj.FillColor),
                Stroke = new SolidColorBrush(obj.StrokeColor),
                StrokeThickness = obj.StrokeWidth * zoom
            },
            "Line" => new Line
            {
                Stroke = new SolidColorBrush(obj.StrokeColor),
                StrokeThickness = obj.StrokeWidth * zoom,
                X1 = 0,
                Y1 = 0,
                X2 = obj.Width * zoom,
                Y2 = obj.Height * zoom
            },
            _ => new Border
            {
                BackgroundColor = obj.FillColor,
                Stroke = new SolidColorBrush(obj.StrokeColor),
                StrokeThickness = obj.StrokeWidth * zoom
            }
        };

        // Wrap in a grid to ensure the Fill background color renders even when BackgroundColor is transparent
        var grid = new Grid
        {
            BackgroundColor = obj.FillColor == Colors.Transparent ? Colors.Transparent : Colors.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        // The grid is white unless FillColor equals Colors.Transparent, in which case the canvas
        // shows through. The Line case draws from the top-left corner to the zoomed bottom-right
        // corner. For example, Width 100, Height 0 and zoom 2 give a horizontal line ending at
        // (200, 0).
        grid.Add(shapeView);

        return grid;
    }

    /// <summary>
    /// Shows the counter's formatted value. Bold is the only font attribute taken from the object.
    /// </summary>
    private View CreateCounterObjectView(CounterLabelObject obj, double zoom)
    {
        var label = new Label
        {
            Text = obj.FormattedValue,
            FontSize = obj.FontSize * zoom,
            FontFamily = obj.FontFamily,
            FontAttributes = obj.IsBold ? FontAttributes.Bold : FontAttributes.None
        };

        // This uses the same alignment mapping as the other text views: Left to Start, Right to
        // End, and anything else to Center.
        label.HorizontalTextAlignment = obj.TextAlignment switch
        {
            TextAlignmentOption.Left => TextAlignment.Start,
            TextAlignmentOption.Right => TextAlignment.End,
            _ => TextAlignment.Center
        };
        // Text is always vertically centred. The padding scales with zoom, so the inset stays
        // proportional at every zoom level.
        label.VerticalTextAlignment = TextAlignment.Center;
        label.Padding = new Thickness(8 * zoom);

        // Wrap in a grid to ensure the BackgroundColor is rendered
        var grid = new Grid
        {
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        grid.Add(label);

        return grid;
    }

    /// <summary>
    /// Like the counter view, but it takes no bold, italic or underline setting from the object.
    /// </summary>
    private View CreateDateTimeObjectView(DateTimeLabelObject obj, double zoom)
    {
        var label = new Label
        {
            Text = obj.FormattedDateTime,
            FontSize = obj.FontSize * zoom,
            FontFamily = obj.FontFamily
        };

        label.HorizontalTextAlignment = obj.TextAlignment switch
        {
            TextAlignmentOption.Left => TextAlignment.Start,
            TextAlignmentOption.Right => TextAlignment.End,
            _ => TextAlignment.Center
        };
        label.VerticalTextAlignment = TextAlignment.Center;
        label.Padding = new Thickness(8 * zoom);

        // Wrap in a grid to ensure the BackgroundColor is rendered
        var grid = new Grid
        {
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        grid.Add(label);

        return grid;
    }

    /// <summary>
    /// Shows the formatted address. It can add an Intelligent Mail barcode strip above or below the
    /// text in a two-row grid.
    /// </summary>
    private View CreateAddressObjectView(AddressLabelObject obj, double zoom)
    {
        // A null, empty or whitespace-only FormattedAddress shows the prompt text instead of a
        // blank label.
        var displayText = string.IsNullOrWhiteSpace(obj.FormattedAddress) || string.IsNullOrEmpty(obj.FormattedAddress)
            ? "Please select a valid address"
            : obj.FormattedAddress;

        // LineHeight takes LineSpacing unscaled, because MAUI treats it as a multiplier of the
        // font's line height rather than a size.
        var label = new Label
        {
            Text = displayText,
            FontSize = obj.FontSize * zoom,
            FontFamily = obj.FontFamily,
            LineHeight = obj.LineSpacing,
            Padding = new Thickness(10 * zoom)
        };

        label.HorizontalTextAlignment = obj.TextAlignment switch
        {
            TextAlignmentOption.Left => TextAlignment.Start,
            TextAlignmentOption.Right => TextAlignment.End,
            _ => TextAlignment.Center
        };

        // The flags are OR-ed together, so bold and italic can both apply at once.
        var fontStyle = FontAttributes.None;
        if (obj.IsBold) fontStyle |= FontAttributes.Bold;
        if (obj.IsItalic) fontStyle |= FontAttributes.Italic;
        label.FontAttributes = fontStyle;

        // Underline is only set when requested. Otherwise the label keeps its default decorations.
        if (obj.IsUnderline)
            label.TextDecorations = TextDecorations.Underline;

        // Wrap in a grid to ensure the BackgroundColor is rendered
        var grid = new Grid
        {
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };

        // Generate Intelligent Mail barcode strip if enabled
        ImageSource? imbImageSource = null;
        // The strip is attempted only when it is enabled and a ZIP code is present. If the encoder
        // returns null, no strip is added and the label stands alone.
        if (obj.ShowIntelligentMailBarcode && !string.IsNullOrEmpty(obj.ZipCode))
        {
            string? imbScannableString = USPSIntelligentMailEncoder.GenerateDataFromAddress(
                obj.ImbBarcodeId,
                obj.ImbServiceType,
                obj.ImbMailerId,
                obj.ImbSerialNumber,
                obj.ZipCode);

            if (imbScannableString != null)
            {
                // The barcode image is generated at a fixed 650 × 35 size whatever the zoom. The
                // Image below scales it down to 12 × zoom high with AspectFit.
                imbImageSource = _barcodeService.GenerateBarcodeImageSource(
                    imbScannableString,
                    "Intelligent Mail (USPS)",
                    650,
                    35,
                    false);
            }
        }

        // If IMb barcode, add it as a separate element with proper height
        if (imbImageSource != null)
        {
            var imbImage = new Image
            {
                Source = imbImageSource,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 12 * zoom,
                BackgroundColor = Colors.White
            };

            // The barcode row is Auto-sized to the image's height. The Star row gives the address
            // text all the remaining height, in either order.
            if (obj.BarcodeAbove)
            {
                // IMb barcode at top, address text at bottom
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.Add(imbImage);
                Grid.SetRow(imbImage, 0);
                grid.Add(label);
                Grid.SetRow(label, 1);
            }
            else
            {
                // Address text at top, IMb barcode at bottom
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.Add(label);
                Grid.SetRow(label, 0);
                grid.Add(imbImage);
                Grid.SetRow(imbImage, 1);
            }
        }
        else
        {
            // Without a barcode, the label is the grid's only child and fills the single cell.
            grid.Add(label);
        }

        return grid;
    }

#region event handlers

    /// <summary>
    /// Selects the tapped object. For an address object, it also sets up the address picker and
    /// copies the pre-selected address into the object's fields.
    /// </summary>
    private void OnObjectTapped(LabelObject obj)
    {
        // Saving runs before SelectObject, so it records the state of the outgoing selection
        // rather than the newly tapped one.
        if (_viewModel.SelectedObject != null)
        {
            _viewModel.SaveSelectionStateToDocument();
        }
        
        _viewModel.SelectObject(obj);

        var isBarcode = obj is BarcodeLabelObject;
        
        if (obj is AddressLabelObject addressObj)
        {
          // A non-empty per-object list is copied field by field. Any AddressData property not
          // listed here keeps its default value in the copy.
          if (_viewModel.SelectedAddressMap.TryGetValue(obj.Id, out var addressList) && addressList != null && addressList.Count > 0)
          {
            // This label has a PER-ITEM address list
            // Make a copy for the picker to prevent modifying the template
            _importedAddresses = addressList.Select(a => new AddressData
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
            // The picker is refreshed only after _importedAddresses has been replaced, so it
            // reflects this object's copied list.
            UpdateAddressListPicker(true);

            // Find the pre-selected item
            var selectedAddress = addressList.FirstOrDefault(a => a.IsCurrentSelectedPickerItem) 
                                   ?? addressList.FirstOrDefault(a => a.IsSelected);
            
            // The address marked as the current picker item wins, and the first IsSelected entry
            // is the fallback. Both are read from the stored list, not the copy. If neither
            // exists, the object's address fields are left unchanged.
            if (selectedAddress != null)
            {
              // Fill label with selected data
              addressObj.Name = selectedAddress.Name;
              addressObj.AddressLine1 = selectedAddress.Address1;
              addressObj.AddressLine2 = selectedAddress.Address2;
              addressObj.City = selectedAddress.City;
              addressObj.State = selectedAddress.State;
              addressObj.ZipCode = selectedAddress.ZipCode;
              addressObj.Country = selectedAddress.Country;
            }
          }
          else if (_viewModel.CurrentLabel.SelectedAddressIndices != null && _viewModel.CurrentLabel.SelectedAddressIndices.ContainsKey(obj.Id))
          {
            // This object has recorded selection indices but no loaded list. The picker is cleared
            // and the user is prompted to re-import addresses.
            addressListPicker.ResetPickerState(LanguageResourceManager.LBL_NONE);
            AddressesLoadedLabel.Text = LanguageResourceManager.LBL_REIMPORT_ADDRESSES;
            
          }
          else
          {
            // There is no record of addresses for this object, so the picker is cleared and the
            // user is prompted to import a CSV or Excel file.
            addressListPicker.ResetPickerState(LanguageResourceManager.LBL_NONE);
            AddressesLoadedLabel.Text = LanguageResourceManager.LBL_IMPORT_CSV_EXCEL;
          }
        }
        
        // Tapping any non-barcode object triggers the unfocus action. The null-conditional call
        // does nothing if no action is registered.
        if(!isBarcode) ActionSingleton.Instance.UnfocusBarcodeManualEditorAction?.Invoke();
    }

    /// <summary>
    /// Moves the object with a pan gesture. Positions are kept in label pixels, while gesture
    /// offsets arrive in zoomed screen units.
    /// </summary>
    private void OnObjectPan(LabelObject obj, View container, PanUpdatedEventArgs e)
    {
        try
        {
            var zoom = _viewModel.ZoomLevel;
            var labelSize = _viewModel.CurrentLabel.Size;
            var gridSettings = GridSettingsService.Instance.Settings;

            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // The starting position is captured once per gesture, because Running reports
                    // cumulative offsets from the gesture start, not per-frame deltas.
                    _draggedObject = obj;
                    _objectStartPosition = new Point(obj.X, obj.Y);
                    _snapX = null;
                    _snapY = null;
                    _viewModel.SelectObject(obj);
                    break;

                case GestureStatus.Running:
                    if (_draggedObject != null)
                    {
                        // Dividing by zoom converts screen movement to label pixels. For example,
                        // a start X of 50, TotalX of 30 and zoom 1.5 give 50 + 20 = 70.
                        double newPixelX = _objectStartPosition.X + e.TotalX / zoom;
                        double newPixelY = _objectStartPosition.Y + e.TotalY / zoom;

                        // Clamp position within print margins
                        var marginLeftPx = labelSize.MarginLeftPixels;
                        var marginTopPx = labelSize.MarginTopPixels;
                        var marginRightPx = labelSize.MarginRightPixels;
                        var marginBottomPx = labelSize.MarginBottomPixels;

                        // The maximum keeps the object's far edge inside the right and bottom
                        // margins. For example, a label 400 wide, a right margin of 10 and an
                        // object 100 wide give a maxX of 290.
                        double maxX = labelSize.WidthPixels - marginRightPx - obj.Width;
                        double maxY = labelSize.HeightPixels - marginBottomPx - obj.Height;

                        // Ensure minimum position
                        maxX = Math.Max(marginLeftPx, maxX);
                        maxY = Math.Max(marginTopPx, maxY);

                        // The position is clamped into [margin, max]. Because max was first raised
                        // to at least the margin, an object wider than the printable area is
                        // pinned to the left or top margin instead of producing an inverted range.
                        newPixelX = Math.Max(marginLeftPx, Math.Min(newPixelX, maxX));
                        newPixelY = Math.Max(marginTopPx, Math.Min(newPixelY, maxY));

                        // Apply grid snapping
                        if (gridSettings.SnapToGrid && gridSettings.GridSizePixels > 0)
                        {
                            // Grid snapping is applied after clamping, and only when the grid size
                            // is positive.
                            newPixelX = SnapToGrid(newPixelX, gridSettings.GridSizePixels);
                            newPixelY = SnapToGrid(newPixelY, gridSettings.GridSizePixels);
                        }

                        // The object's coordinates update on every Running event, so it follows
                        // the pointer live.
                        obj.X = newPixelX;
                        obj.Y = newPixelY;

                        // Apply snapline snapping (when grid snapping is disabled)
                        if (gridSettings.SnapToSnaplines && !gridSettings.SnapToGrid)
                        {
                            // Snapline guides are used only when grid snapping is off. Otherwise
                            // any guides still shown are cleared.
                            UpdateSnaplines(obj, zoom);
                        }
                        else
                        {
                            ClearSnaplines();
                        }
                    }
                    break;

                // Canceled is handled like Completed, so a cancelled drag keeps the last position
                // instead of returning to _objectStartPosition.
                case GestureStatus.Completed:
                case GestureStatus.Canceled:
                    if (_draggedObject != null)
                    {
                        // Apply final snapped position
                        if (gridSettings.SnapToSnaplines && !gridSettings.SnapToGrid)
                        {
                            // A null snap target on either axis leaves that coordinate where the
                            // drag left it.
                            if (_snapX.HasValue) obj.X = _snapX.Value;
                            if (_snapY.HasValue) obj.Y = _snapY.Value;
                        }
                        else if (gridSettings.SnapToGrid && gridSettings.GridSizePixels > 0)
                        {
                            obj.X = SnapToGrid(obj.X, gridSettings.GridSizePixels);
                            obj.Y = SnapToGrid(obj.Y, gridSettings.GridSizePixels);
                        }

                        // The final snap is applied before the guides are cleared and the canvas
                        // is redrawn, so the redraw and the position/size panel show the snapped
                        // values.
                        ClearSnaplines();
                        RefreshCanvas();
                        UpdatePositionSizePanel(_draggedObject);
                    }
                    // Drag state is reset even when no drag was active. A Running event without a
                    // preceding Started therefore does nothing.
                    _draggedObject = null;
                    _snapX = null;
                    _snapY = null;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so an error during a gesture does not
            // propagate to the gesture system.
            LogHandler.LogError(ex);
        }
    }
    #endregion
    
}
