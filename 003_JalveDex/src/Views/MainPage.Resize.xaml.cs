/*
 * Builds the canvas views for label objects and lets the user resize an object by dragging one of
 * eight handles around it. CreateResizableContainer puts the object's border into an inner layout
 * that rotates with the object. That inner layout sits inside an unrotated outer layout placed at
 * the object's zoomed position, and tap, pan and per-handle resize gestures are attached there. A
 * resize drag saves the object's size and position in shared fields when it starts. Each update
 * recomputes X, Y, Width and Height from that saved state, applying aspect ratio, a minimum size
 * and the label margins, and the end of the drag refreshes the side panels. Text and barcode
 * objects have their own view builders, which scale fonts, spacing and padding by the zoom factor.
 */
using Microsoft.Maui.Layouts;
using JalveDex.Models;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using LanreviaLogHandler;
using Microsoft.Maui.Controls.Shapes;

namespace JalveDex.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Wraps a prepared border in the nested layouts and handles used on the canvas. It returns
        /// the outer layout, whose bounds are the object's X, Y, Width and Height multiplied by
        /// zoom: a 50 by 20 object at (10, 5) with zoom 2 gets bounds (20, 10, 100, 40).
        /// </summary>
        private View CreateResizableContainer(LabelObject obj, Border border, double zoom)
        {
            // Outer container for layout
            var outerContainer = new AbsoluteLayout();

            // Container for rotation
            var container = new AbsoluteLayout
            {
                Rotation = obj.Rotation,
                AnchorX = 0.5,
                AnchorY = 0.5,
                WidthRequest = obj.Width * zoom,
                HeightRequest = obj.Height * zoom
            };

            // These repeat the inner container's requested size, and every child bound below uses
            // them, so the border, the handles and both layouts share one zoomed rectangle.
            double width = obj.Width * zoom;
            double height = obj.Height * zoom;

            // Add border
            border.Rotation = 0; // Border should not rotate within container
            // The border is pinned to the inner container's origin at the same size. The
            // container's Rotation therefore pivots on the object's centre and turns the border
            // and handles together as one unit.
            border.AnchorX = 0.5;
            border.AnchorY = 0.5;

            AbsoluteLayout.SetLayoutBounds(border, new Rect(0, 0, width, height));
            AbsoluteLayout.SetLayoutFlags(border, AbsoluteLayoutFlags.None);
            // The border must stay the first child, because UpdateResizeHandlePositions treats
            // whatever Border sits at index 0 as the content element.
            container.Children.Add(border);

            // Add tap gesture to border
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (s, e) => OnObjectTapped(obj);
            border.GestureRecognizers.Add(tapGesture);

            // Add pan gesture to border
            var panGesture = new PanGestureRecognizer();
            // The body's pan handler gets the unrotated outer layout, the one whose layout bounds
            // carry the object's position, not the rotated inner one.
            panGesture.PanUpdated += (s, e) => OnObjectPan(obj, outerContainer, e);
            border.GestureRecognizers.Add(panGesture);

            // Create resize handles
            double handleSize = 12;
            // The handle size is 12 here and also in UpdateResizeHandlePositions; if only one of
            // them changes, handles shift after a resize refresh.
            var handleColor = Color.FromArgb("#D97D4E");

            // Each handle gets a compass code. The same string sets its ClassId, its placement and
            // the edges its drag moves, so the create, position and gesture calls for one handle
            // must use matching codes.
            var topLeft = CreateResizeHandle(handleSize, handleColor, "NW");
            var topRight = CreateResizeHandle(handleSize, handleColor, "NE");
            var bottomLeft = CreateResizeHandle(handleSize, handleColor, "SW");
            var bottomRight = CreateResizeHandle(handleSize, handleColor, "SE");
            var topMiddle = CreateResizeHandle(handleSize, handleColor, "N");
            var bottomMiddle = CreateResizeHandle(handleSize, handleColor, "S");
            var rightMiddle = CreateResizeHandle(handleSize, handleColor, "E");
            var leftMiddle = CreateResizeHandle(handleSize, handleColor, "W");

            // Position handles
            PositionResizeHandle(topLeft, "NW", width, height, handleSize);
            // Placement uses the unrotated width and height; the handles follow the inner
            // container's rotation along with the border.
            PositionResizeHandle(topRight, "NE", width, height, handleSize);
            PositionResizeHandle(bottomLeft, "SW", width, height, handleSize);
            PositionResizeHandle(bottomRight, "SE", width, height, handleSize);
            PositionResizeHandle(topMiddle, "N", width, height, handleSize);
            PositionResizeHandle(bottomMiddle, "S", width, height, handleSize);
            PositionResizeHandle(rightMiddle, "E", width, height, handleSize);
            PositionResizeHandle(leftMiddle, "W", width, height, handleSize);

            // Add resize gestures
            AddResizeGesture(topLeft, obj, "NW");
            AddResizeGesture(topRight, obj, "NE");
            AddResizeGesture(bottomLeft, obj, "SW");
            AddResizeGesture(bottomRight, obj, "SE");
            AddResizeGesture(topMiddle, obj, "N");
            AddResizeGesture(bottomMiddle, obj, "S");
            AddResizeGesture(rightMiddle, obj, "E");
            AddResizeGesture(leftMiddle, obj, "W");

            // Add handles to container
            container.Children.Add(topLeft);
            // Handles are added after the border, so they are drawn above it where they overlap
            // its edges.
            container.Children.Add(topRight);
            container.Children.Add(bottomLeft);
            container.Children.Add(bottomRight);
            container.Children.Add(topMiddle);
            container.Children.Add(bottomMiddle);
            container.Children.Add(rightMiddle);
            container.Children.Add(leftMiddle);

            // Show handles only if selected
            UpdateResizeHandlesVisibility(container, obj.IsSelected);

            // The inner container sits at (0, 0) of the outer one with the same size, so its
            // rotation pivot is the centre of the object's box.
            AbsoluteLayout.SetLayoutBounds(container, new Rect(0, 0, width, height));
            AbsoluteLayout.SetLayoutFlags(container, AbsoluteLayoutFlags.None);
            outerContainer.Children.Add(container);

            // Set bounds of outer container
            AbsoluteLayout.SetLayoutBounds(outerContainer, new Rect(
                obj.X * zoom,
                obj.Y * zoom,
                width,
                height
            ));
            // With no flags, the rectangle is read as absolute device-independent units, not as
            // proportions of the parent.
            AbsoluteLayout.SetLayoutFlags(outerContainer, AbsoluteLayoutFlags.None);

            return outerContainer;
        }

        /// <summary>
        /// Handles are plain bordered squares marked only by the "ResizeHandle_" prefix in ClassId.
        /// The update and visibility methods find handles by that prefix and read the compass code
        /// back from the suffix.
        /// </summary>
        private Border CreateResizeHandle(double size, Color color, string position)
        {
            return new Border
            {
                WidthRequest = size,
                HeightRequest = size,
                BackgroundColor = Colors.White,
                Stroke = color,
                StrokeThickness = 2,
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = 2
                },
                ClassId = $"ResizeHandle_{position}" // For later identification
            };
        }

        private void PositionResizeHandle(Border handle, string position,
            double containerWidth, double containerHeight, double handleSize)
        {
            // The offset is half the handle, which centres each handle on its corner or edge
            // midpoint. With a 12-unit handle on a 100 by 40 box, "E" lands at (94, 14) and "NW"
            // at (-6, -6), partly outside the box.
            double offset = handleSize / 2;

            // A code not listed here falls through to 0 on both axes, which puts the handle's own
            // corner at the box's top-left instead of centring the handle on it.
            double x = position switch
            {
                "NW" or "SW" or "W" => -offset,
                "N" or "S" => containerWidth / 2 - offset,
                "NE" or "SE" or "E" => containerWidth - offset,
                _ => 0
            };

            double y = position switch
            {
                "NW" or "NE" or "N" => -offset,
                "E" or "W" => containerHeight / 2 - offset,
                "SW" or "SE" or "S" => containerHeight - offset,
                _ => 0
            };

            AbsoluteLayout.SetLayoutBounds(handle, new Rect(x, y, handleSize, handleSize));
            AbsoluteLayout.SetLayoutFlags(handle, AbsoluteLayoutFlags.None);
        }

        /// <summary>
        /// Re-lays out the content border and every tagged handle for a new zoomed width and
        /// height, without changing the container's own bounds. It expects a layout built like the
        /// inner container in CreateResizableContainer, with the content border first.
        /// </summary>
        private void UpdateResizeHandlePositions(AbsoluteLayout container, double width, double height)
        {
            double handleSize = 12;

            // Update inner element bounds
            if (container.Children[0] is Border innerElement)
            {
                // Index 0 is taken to be the content. If its ClassId carried the handle prefix,
                // the loop below would also reposition it as a handle.
                AbsoluteLayout.SetLayoutBounds(innerElement, new Rect(0, 0, width, height));
            }

            // Update all handle positions
            foreach (var child in container.Children)
            {
                if (child is Border handle)
                {
                    if (handle.ClassId?.StartsWith("ResizeHandle_") ?? false)
                    {
                        // Removing the prefix gives back the code passed to CreateResizeHandle;
                        // for example, "ResizeHandle_SE" gives "SE".
                        string position = handle.ClassId.Replace("ResizeHandle_", "");
                        PositionResizeHandle(handle, position, width, height, handleSize);
                    }
                }
            }
        }

        /// <summary>
        /// Only tagged handles change, so the content border keeps its own visibility whatever the
        /// selection state.
        /// </summary>
        private void UpdateResizeHandlesVisibility(AbsoluteLayout container, bool visible)
        {
            foreach (var child in container.Children)
            {
                if (child is Border handle)
                {
                    if (handle.ClassId?.StartsWith("ResizeHandle_") ?? false)
                    {
                        handle.IsVisible = visible;
                    }
                }
            }
        }

        /// <summary>
        /// Each handle gets its own recognizer, which captures that handle's code.
        /// OnResizeHandlePan uses the code to ignore updates that do not come from the handle whose
        /// drag started last.
        /// </summary>
        private void AddResizeGesture(Border handle, LabelObject obj, string position)
        {
            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += (s, e) => OnResizeHandlePan(obj, position, e);
            handle.GestureRecognizers.Add(panGesture);
        }

        /// <summary>
        /// Resizes obj in unzoomed label units from one handle's pan. Started saves size and
        /// position into shared fields, and each Running update recomputes from that saved state
        /// plus the total drag, so rounding does not build up. Completed or Canceled clears the
        /// active handle. A Running update with no prior Started for the same code is ignored.
        /// </summary>
        private void OnResizeHandlePan(LabelObject obj, string position, PanUpdatedEventArgs e)
        {
            // Zoom is read on every event, because drag offsets arrive in screen units and are
            // divided by it.
            double zoom = _viewModel.ZoomLevel;

            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // Saves the unzoomed size and top-left corner; for the size, the Point's X
                    // holds the width and its Y holds the height.
                    _resizeStartSize = new Point(obj.Width, obj.Height);
                    _resizeStartPosition = new Point(obj.X, obj.Y);
                    _currentResizeHandle = position;
                    break;

                case GestureStatus.Running:
                    // Skips updates from any handle other than the one recorded by the last
                    // Started, including when no drag is active and the field is null.
                    if (_currentResizeHandle != position) return;

                    // TotalX and TotalY are measured from the start of the gesture, so each update
                    // starts again from the saved values: at zoom 2, a 40-unit drag to the right
                    // is a 20-unit change.
                    double deltaX = e.TotalX / zoom;
                    double deltaY = e.TotalY / zoom;

                    //Set Original size
                    double newWidth = _resizeStartSize.X;
                    double newHeight = _resizeStartSize.Y;
                    double newX = _resizeStartPosition.X;
                    double newY = _resizeStartPosition.Y;

                    // The edges on the handle's side move with the drag. For west and north codes,
                    // the top-left moves by the same delta so the opposite edge stays fixed; for
                    // example, "W" dragged right by 10 on a 100-wide object at X 50 gives X 60 and
                    // width 90.
                    switch (position)
                    {
                        case "SE":
                            newWidth = _resizeStartSize.X + deltaX;
                            newHeight = _resizeStartSize.Y + deltaY;
                            break;

                        case "NE":
                            newWidth = _resizeStartSize.X + deltaX;
                            newHeight = _resizeStartSize.Y - deltaY;
                            newY = _resizeStartPosition.Y + deltaY;
                            break;

                        case "SW":
                            newWidth = _resizeStartSize.X - deltaX;
                            newHeight = _resizeStartSize.Y + deltaY;
                            newX = _resizeStartPosition.X + deltaX;
                            break;

                        case "NW":
                            newWidth = _resizeStartSize.X - deltaX;
                            newHeight = _resizeStartSize.Y - deltaY;
                            newX = _resizeStartPosition.X + deltaX;
                            newY = _resizeStartPosition.Y + deltaY;
                            break;

                        case "E":
                            newWidth = _resizeStartSize.X + deltaX;
                            break;

                        case "W":
                            newWidth = _resizeStartSize.X - deltaX;
                            newX = _resizeStartPosition.X + deltaX;
                            break;

                        case "S":
                            newHeight = _resizeStartSize.Y + deltaY;
                            break;

                        case "N":
                            newHeight = _resizeStartSize.Y - deltaY;
                            newY = _resizeStartPosition.Y + deltaY;
                            break;
                    }

                    // Check if object has fixed proportions
                    if (obj is ImageLabelObject imageObj && imageObj.MaintainAspectRatio)
                    {
                        // Ratio locking runs only when both original dimensions are positive,
                        // which also keeps the division below from dividing by zero.
                        if (imageObj.OriginalWidth > 0 && imageObj.OriginalHeight > 0)
                        {
                            double aspectRatio = imageObj.OriginalWidth / imageObj.OriginalHeight;

                            if (position == "SE" || position == "NE" || position == "SW" || position == "NW")
                            {
                                double widthBasedOnHeight = newHeight * aspectRatio;
                                double heightBasedOnWidth = newWidth / aspectRatio;

                                // A corner drag adjusts whichever dimension needs the smaller
                                // change to match the ratio. With ratio 2 and a drag giving 120 by
                                // 80, width from height is 160 (40 away) and height from width is
                                // 60 (20 away), so the height becomes 60.
                                if (Math.Abs(newWidth - widthBasedOnHeight) < Math.Abs(newHeight - heightBasedOnWidth))
                                {
                                    newWidth = widthBasedOnHeight;
                                }
                                else
                                {
                                    newHeight = heightBasedOnWidth;
                                }

                                // The top-left is recomputed from the saved values so the corner
                                // opposite the dragged one stays put: NW moves both coordinates,
                                // NE only Y, SW only X, and SE neither.
                                if (position == "NW")
                                {
                                    newX = _resizeStartPosition.X + (_resizeStartSize.X - newWidth);
                                    newY = _resizeStartPosition.Y + (_resizeStartSize.Y - newHeight);
                                }
                                else if (position == "NE")
                                {
                                    newY = _resizeStartPosition.Y + (_resizeStartSize.Y - newHeight);
                                }
                                else if (position == "SW")
                                {
                                    newX = _resizeStartPosition.X + (_resizeStartSize.X - newWidth);
                                }
                            }
                            else if (position == "E" || position == "W")
                            {
                                // A side handle lets the dragged axis lead and derives the other
                                // dimension from the ratio. The derived dimension grows from the
                                // top or left edge, which stays in place.
                                newHeight = newWidth / aspectRatio;
                                if (position == "W")
                                {
                                    newX = _resizeStartPosition.X + (_resizeStartSize.X - newWidth);
                                }
                            }
                            else if (position == "N" || position == "S")
                            {
                                newWidth = newHeight * aspectRatio;
                                if (position == "N")
                                {
                                    newY = _resizeStartPosition.Y + (_resizeStartSize.Y - newHeight);
                                }
                            }
                        }
                    }

                    // Enforce minimum size
                    double minValue = 20;
                    // For codes containing "W" (W, NW, SW), X is set so the right edge stays where
                    // it started: X 100 and width 50, with the left handle dragged far to the
                    // right, give width 20 and X 130.
                    if (newWidth < minValue)
                    {
                        if (position.Contains("W"))
                            newX = _resizeStartPosition.X + _resizeStartSize.X - minValue;
                        newWidth = minValue;
                    }
                    if (newHeight < minValue)
                    {
                        // Codes containing "N" (N, NE, NW) keep the bottom edge fixed in the same
                        // way when the height hits the minimum.
                        if (position.Contains("N"))
                            newY = _resizeStartPosition.Y + _resizeStartSize.Y - minValue;
                        newHeight = minValue;
                    }
                    // Проверяем границы с учетом отступов
                    var labelSize = _viewModel.CurrentLabel.Size;
                    // The allowed area is the label minus its four margins, in the same pixel
                    // units as obj. For example, a 300-wide label with a 10 left margin and a 20
                    // right margin allows X from 10 to 280.
                    double minX = labelSize.MarginLeftPixels;
                    double minY = labelSize.MarginTopPixels;
                    double usableWidth = labelSize.WidthPixels - labelSize.MarginRightPixels - minX;
                    double usableHeight = labelSize.HeightPixels - labelSize.MarginBottomPixels - minY;

                    // The dragged edges stop at the margins; the opposite edges stay where they are
                    newWidth = Math.Min(newX + newWidth, minX + usableWidth) - Math.Max(minX, newX);
                    newHeight = Math.Min(newY + newHeight, minY + usableHeight) - Math.Max(minY, newY);
                    // Example with an X range of 10 to 280: newX 5 and width 100 became width 95
                    // above, and X is raised here to 10, so the right edge stays at 105.
                    newX = Math.Max(minX, newX);
                    newY = Math.Max(minY, newY);

                    // The new values go straight into the model object. Only the image size text
                    // changes during the drag; the position panel waits for the gesture to end.
                    obj.X = newX;
                    obj.Y = newY;
                    obj.Width = newWidth;
                    obj.Height = newHeight;

                    if (obj is ImageLabelObject)
                        ImageCurrentSizeLabel.Text = $"Current: {newWidth:F0}  px — {newHeight:F0} px";
                    break;

                // Both ends of the gesture clear the active handle, so stray Running updates are
                // ignored until the next Started, and the final values go to the position panel.
                case GestureStatus.Completed:
                case GestureStatus.Canceled:
                    _currentResizeHandle = null;
                    UpdatePositionSizePanel(obj);
                    // For barcode objects, update the barcode panel
                    if (obj is BarcodeLabelObject && _viewModel.BarcodeSettingsView != null)
                    {
                        // This runs only when a barcode settings view exists, and the refresh is
                        // sent through the main thread.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            _viewModel.BarcodeSettingsView.RefreshSettings();
                        });
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a text object's view. Font size, padding and letter spacing all scale by zoom, so
        /// a 12-point font at zoom 1.5 renders at 18. Any alignment value other than the listed
        /// ones maps to centre.
        /// </summary>
        private View CreateTextObjectView(TextLabelObject obj, double zoom)
        {

            var textLabel = new Label
            {
                Text = obj.Content,
                FontSize = obj.FontSize * zoom,
                FontFamily = obj.FontFamily,
                TextColor = obj.TextColor,
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(8 * zoom),
                CharacterSpacing = obj.LetterSpacing * zoom,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = obj.VerticalAlignment switch
                {
                    VerticalAlignmentOption.Top => TextAlignment.Start,
                    VerticalAlignmentOption.Bottom => TextAlignment.End,
                    _ => TextAlignment.Center
                },
                HorizontalTextAlignment = obj.TextAlignment switch
                {
                    TextAlignmentOption.Left => TextAlignment.Start,
                    TextAlignmentOption.Right => TextAlignment.End,
                    _ => TextAlignment.Center
                }
            };

            // Set FontAttributes directly (style properties)
            if (obj.IsBold)
                textLabel.FontAttributes |= FontAttributes.Bold;
            // Attributes are OR-ed onto the label, so bold and italic can combine. Without
            // ShowBorder, the border below gets a transparent stroke of thickness 0.
            if (obj.IsItalic)
                textLabel.FontAttributes |= FontAttributes.Italic;
            if (obj.IsUnderline)
                textLabel.TextDecorations = TextDecorations.Underline;

            // Create border
            var innerElement = new Border
            {
                BackgroundColor = obj.BackgroundColor,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Stroke = obj.ShowBorder ? new SolidColorBrush(obj.TextColor) : new SolidColorBrush(Colors.Transparent),
                StrokeThickness = obj.ShowBorder ? 2 : 0,
                Content = textLabel
            };

            // For vertical text need to wrap with grid
            if (obj.IsVertical)
            {
                var grid = new Grid
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };

                // A rotation of 270 turns the text to read bottom to top. Rotation is applied at
                // render time, so the label is still measured as horizontal text and centred in
                // the border.
                textLabel.Rotation = 270; // 270°
                textLabel.HorizontalOptions = LayoutOptions.Center;
                textLabel.VerticalOptions = LayoutOptions.Center;
                innerElement.Content = textLabel;

                grid.Children.Add(innerElement);
                // Vertical text returns the Grid that wraps the border, and horizontal text
                // returns the border itself, so callers must not assume a Border comes back.
                return grid;
            }

            return innerElement;
        }

        /// <summary>
        /// Builds a barcode view: a Grid holding the generated image, optional readable text above
        /// or below it, or a placeholder when generation returns null or throws. Zoom only affects
        /// the text size, spacing and padding; AspectFit scales the image into whatever space the
        /// grid gets.
        /// </summary>
        private View CreateBarcodeObjectView(BarcodeLabelObject obj, double zoom)
        {
            // ALIGNMENT according settings
            LayoutOptions horizontalLayoutOption = obj.Alignment switch
            {
                TextAlignmentOption.Left => LayoutOptions.Start,
                TextAlignmentOption.Right => LayoutOptions.End,
                _ => LayoutOptions.Center
            };

            var barcodeGrid = new Grid
            {
                HorizontalOptions = horizontalLayoutOption,
                VerticalOptions = LayoutOptions.Fill,
                BackgroundColor = Colors.White,
                RowDefinitions = new RowDefinitionCollection(),
                ColumnDefinitions = new ColumnDefinitionCollection()
            };

            // Use sample data when the barcode has no data
            var barcodeData = obj.BarcodeData ?? "12345678";

            // Determine width and height
            // Image size for barcodes (pixels)
            double w = 400;
            // The image is generated at fixed pixel sizes that do not depend on zoom or object
            // size: 400 by 150 for 1D and 400 by 400 for 2D.
            double h = 150; // 1D
            // Determine barcode size
            if (obj.BarcodeType.Is2D())
            {
                w = 400; // Fixed size for 2D codes
                h = 400;
            }

            try
            {
                // Null data is replaced by sample data for the image only. The text row is added
                // only for non-empty BarcodeData, so the sample never appears as text.
                var barcodeImageSource = _barcodeService.GenerateBarcodeImageSource(
                        barcodeData,
                        obj.BarcodeTypeDisplay,
                        (int)w,
                        (int)h,
                        false);

                // A null image source shows the placeholder with no message, unlike the exception
                // path.
                if (barcodeImageSource != null)
                {
                    // Define rows for barcode and text
                    if (obj.ShowHumanReadableText && !string.IsNullOrEmpty(obj.BarcodeData))
                    {
                        // Star gives the barcode all the height left after the Auto text row. The
                        // row order decides whether the text sits above or below, and the SetRow
                        // calls further down must match it.
                        if (obj.TextBelow)
                        {
                            barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star }); // Barcode
                            barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Text
                        }
                        else
                        {
                            barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Text
                            barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star }); // Barcode
                        }
                    }
                    else
                    {
                        barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                    }

                    // Add barcode image
                    var barcodeImage = new Image
                    {
                        Source = barcodeImageSource,
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Fill,
                        BackgroundColor = Colors.White
                    };

                    // Add text if enabled
                    if (obj.ShowHumanReadableText && !string.IsNullOrEmpty(obj.BarcodeData))
                    {
                        // This text alignment is separate from obj.Alignment, which positions the
                        // whole grid horizontally.
                        var textAlignment = obj.TextAlignment switch
                        {
                            TextAlignmentOption.Left => TextAlignment.Start,
                            TextAlignmentOption.Right => TextAlignment.End,
                            _ => TextAlignment.Center
                        };

                        // Apply text settings from barcode
                        var textLabel = new Label
                        {
                            Text = obj.BarcodeData,
                            FontSize = Math.Max(10, obj.TextFontSize * zoom * 0.8),
                            FontFamily = obj.TextFontFamily ?? "Courier New",
                            FontAttributes = (obj.TextIsBold ? FontAttributes.Bold : FontAttributes.None) |
                                           (obj.TextIsItalic ? FontAttributes.Italic : FontAttributes.None),
                            TextDecorations = obj.TextIsUnderline ? TextDecorations.Underline : TextDecorations.None,
                            TextColor = obj.TextColor,
                            HorizontalTextAlignment = textAlignment,
                            HorizontalOptions = LayoutOptions.Fill,
                            Padding = new Thickness(4 * zoom),
                            LineBreakMode = LineBreakMode.CharacterWrap,
                            MaxLines = 2,
                            CharacterSpacing = obj.TextLetterSpacing * zoom
                        };

                        // The font is 0.8 of the zoomed size with a floor of 10: size 10 at zoom 1
                        // gives 8, raised to 10, and at zoom 2 gives 16. The text wraps by
                        // character and stops at two lines.
                        if (obj.TextBelow)
                        {
                            barcodeGrid.Children.Add(barcodeImage);
                            Grid.SetRow(barcodeImage, 0);
                            Grid.SetColumn(barcodeImage, 0);

                            barcodeGrid.Children.Add(textLabel);
                            Grid.SetRow(textLabel, 1);
                            Grid.SetColumn(textLabel, 0);
                        }
                        else
                        {
                            barcodeGrid.Children.Add(textLabel);
                            Grid.SetRow(textLabel, 0);
                            Grid.SetColumn(textLabel, 0);

                            barcodeGrid.Children.Add(barcodeImage);
                            Grid.SetRow(barcodeImage, 1);
                            Grid.SetColumn(barcodeImage, 0);
                        }
                    }
                    else
                    {
                        barcodeGrid.Children.Add(barcodeImage);
                        Grid.SetRow(barcodeImage, 0);
                        Grid.SetColumn(barcodeImage, 0);
                    }
                }
                else
                {
                    // Show placeholder
                    var placeholder = CreateBarcodePlaceholder(obj, zoom, null);
                    barcodeGrid.Children.Add(placeholder);
                    Grid.SetRow(placeholder, 0);
                    Grid.SetColumn(placeholder, 0);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, and the message, prefixed with "Error: ", is shown in the
                // placeholder so the canvas still gets a view.
                LogHandler.LogError(ex);
                var placeholder = CreateBarcodePlaceholder(obj, zoom, "Error: " + ex.Message);
                barcodeGrid.Children.Add(placeholder);
                Grid.SetRow(placeholder, 0);
                Grid.SetColumn(placeholder, 0);
            }

            // The grid is returned on every path, holding an image, an image with text, or a
            // placeholder.
            return barcodeGrid;
        }

    }
}
