/*
 * Code-behind for the label designer page: it binds a MainViewModel to the canvas, rulers and
 * property panels, and turns pointer gestures on canvas objects into position, size and selection
 * changes. Tapping an object makes it the view model's SelectedLabelObject and sets
 * SelectedScreen, and the SelectedScreen change brings up the matching property panel. Panning
 * moves or resizes an object's container in zoomed pixels. Edges within 2 pixels of the label
 * edges snap to them, dashed snaplines mark alignments, and the entry fields are refreshed from
 * the container's bounds. The page keeps some state of its own: the drag start point, the last
 * tapped object and a weak table of address data whose IMB changes it already follows. Most button
 * handlers update the selected object, then highlight the active button and call RecordState.
 */
using System.ComponentModel;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Graphics;
using System.Diagnostics;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The last object passed to OnObjectTapped. It is recorded on every tap, whether or not that
    /// tap changed the view model's selection.
    /// </summary>
    private LabelObject? _selectedObject;
    /// <summary>
    /// Layout X of the dragged container, captured when a pan starts. OnObjectPan adds the
    /// cumulative pan totals to this start point rather than to the current position, so every
    /// Running update is an absolute offset from where the drag began.
    /// </summary>
    private double _dragStartX;
    private double _dragStartY;
    // The address data whose IMB changes are already followed, each once however often its object is dragged
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<AddressData, object> _imbFollowed = new();

    /// <summary>
    /// InitializeComponent must run first because it creates the named elements that LoadContent
    /// and DeselectAllObjects touch. BindingContext is assigned before LoadContent because
    /// LoadContent does its wiring only when the context is a MainViewModel. The page then starts
    /// with no selection, and the image scale is set to 100 when the command allows it.
    /// </summary>
    public MainPage(MainViewModel viewModel, IBarcodeGeneratorService barcodeService, ILabelService labelService)
    {
        InitializeComponent();
        BindingContext = viewModel;
        LoadContent();
        SizeChanged += OnPageSizeChanged;
        DeselectAllObjects();
        if (viewModel.ImageScaleCommand.CanExecute(100))
        {
            viewModel.ImageScaleCommand.Execute(100);
        }
    }

    private void LoadContent()
    {
        // The canvas's own size changes trigger a forced layout, a ruler update and a grid
        // visibility sync. Page size changes are handled separately by OnPageSizeChanged.
        LabelCanvas.SizeChanged += OnLabelSizeChanged;

        if (BindingContext is MainViewModel viewModel)
        {
            BindingContext = viewModel;
            // The view model receives direct references to the canvas and the object container so
            // its commands can add and remove views on them.
            viewModel.ObjectsContainer = ObjectsContainer;
            viewModel.LabelCanvas = LabelCanvas;
            // The handler is subscribed and then invoked by hand for four property names. The
            // canvas, rulers, counter previews and unit state therefore match the view model's
            // current values without waiting for a change. Each of the first three calls forces a
            // layout, updates the rulers and drops any selection.
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            OnViewModelPropertyChanged(this, new PropertyChangedEventArgs(nameof(MainViewModel.LabelWidth)));
            OnViewModelPropertyChanged(this, new PropertyChangedEventArgs(nameof(MainViewModel.LabelHeight)));
            OnViewModelPropertyChanged(this, new PropertyChangedEventArgs(nameof(MainViewModel.ZoomLevel)));
            OnViewModelPropertyChanged(this, new PropertyChangedEventArgs(nameof(MainViewModel.SelectedUnit)));

            // Subscribe to UnitsCollection changes to handle external updates (e.g., reset)
            viewModel.UnitsCollection.CollectionChanged += (s, e) =>
            {
                // Runs on every kind of change to UnitsCollection (add, remove, replace or reset),
                // whatever its source.
                OnUnitChanged();
            };
        }
        else
        {
            // The alert is started but not awaited. No view model wiring happens in this branch,
            // so later handlers that test BindingContext return without acting.
            DisplayAlert("Error", "Failed to initialize MainViewModel", "OK");
        }
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            // Keeps the rulers sized to label size times zoom when the window resizes. The grid
            // overlay's visibility is then synced to the "UnitsLine" ruler state.
            UpdateRulers();

            // Sync grid visibility with RulerStates
            if (viewModel.RulerStates.TryGetValue("UnitsLine", out var rulerState))
            {
                // FindByName returns nothing when no element is named GridContainer. In that case,
                // or when RulerStates lacks the "UnitsLine" key, visibility is left unchanged.
                var gridContainer = LabelCanvas.FindByName<AbsoluteLayout>("GridContainer");
                if (gridContainer != null)
                {
                    gridContainer.IsVisible = rulerState.IsVisible;
                }
            }
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is MainViewModel viewModel)
        {
            // The rulers are handed to the view model each time the page appears.
            // OnZoomLevelChanged is then called with the current level so the rulers are laid out
            // for it.
            viewModel.VerticalRuler = VerticalRuler;
            viewModel.HorizontalRuler = HorizontalRuler;
            viewModel.OnZoomLevelChanged(viewModel.ZoomLevel);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Once the page has disappeared, the dispatcher waits 100 ms and then forces a full
        // garbage collection and waits for pending finalizers. The work is queued, so
        // OnDisappearing itself returns immediately.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        });
    }

    private void OnLabelSizeChanged(object? sender, EventArgs e)
    {
        // Forces layout before the ruler update so the rulers are computed against the canvas's
        // new size. The grid sync below matches OnPageSizeChanged.
        LabelCanvas.ForceLayout();
        UpdateRulers();

        if (BindingContext is MainViewModel viewModel)
        {
            if (viewModel.RulerStates.TryGetValue("UnitsLine", out var rulerState))
            {
                var gridContainer = LabelCanvas.FindByName<AbsoluteLayout>("GridContainer");
                if (gridContainer != null)
                {
                    gridContainer.IsVisible = rulerState.IsVisible;
                }
            }
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            switch (e.PropertyName)
            {
                // Width, height and zoom share one path. Canvas and rulers are re-laid out, and
                // any selection is cleared with its snaplines because handles and snaplines sit at
                // zoomed pixel positions. Every counter object's preview text is also rebuilt.
                case nameof(MainViewModel.LabelWidth):
                case nameof(MainViewModel.LabelHeight):
                case nameof(MainViewModel.ZoomLevel):
                    LabelCanvas.ForceLayout();
                    UpdateRulers();

                    // Unselect any selected object
                    if (viewModel.SelectedLabelObject != null)
                    {
                        viewModel.SelectedLabelObject = null;
                        LabelObject.ClearSelections(ObjectsContainer);
                        ClearSnaplines();
                    }
                    foreach (var obj in viewModel.LabelObjects.OfType<CounterLabelObject>())
                    {
                        UpdateCounterPreview(obj);
                    }
                    break;
                // All panels are hidden first, then only the panel whose key matches
                // SelectedScreen is shown and slid into place.
                case nameof(MainViewModel.SelectedScreen):
                    HideAllPropertyPanels();
                    UpdatePropertyPanelVisibility();
                    break;
                case nameof(MainViewModel.SelectedUnit):
                    OnUnitChanged();
                    UpdateRulers();
                    break;
                // Loading addresses switches the picker to the imported list (not the
                // existing-address list) and selects its first item.
                case nameof(MainViewModel.AddressesLoaded):
                    UpdateAddressListPicker(isExisting: false);
                    break;
                case nameof(MainViewModel.StatusMessage):
                    // Any StatusMessage change raises this save prompt, whatever message was set.
                    // The alert is not awaited.
                    DisplayAlert("Label Change", "You have modified the label. Do you want to save the label?", "OK");
                    break;
            }
        }
    }

    private void OnUnitChanged()
    {
        if (BindingContext is MainViewModel viewModel)
        {
            string unitSymbol = viewModel.SelectedUnit.Symbol;
        }
    }

    /// <summary>
    /// Sets only IsVisible. Translations and the panel column width are left as they are, so the
    /// 220-wide column stays open until UpdatePropertyPanelVisibility runs with "None".
    /// </summary>
    private void HideAllPropertyPanels()
    {
        TextPropertiesPanel.IsVisible = false;
        ShapePropertiesPanel.IsVisible = false;
        ImagePropertiesPanel.IsVisible = false;
        BarcodeSettingsView.IsVisible = false;
        CounterPropertiesPanel.IsVisible = false;
        DateTimePropertiesPanel.IsVisible = false;
        AddressPropertiesPanel.IsVisible = false;
    }

    private void UpdatePropertyPanelVisibility()
    {
        if (BindingContext is MainViewModel viewModel)
        {
            // Each panel is shown at translation 0 only when SelectedScreen equals its key, and is
            // otherwise moved -220, the width of its column. For example, "Counter" shows only
            // CounterPropertiesPanel. The column collapses to 0 only for "None"; any other string,
            // including an unmatched one, keeps it 220 wide with no panel showing.
            BarcodeSettingsView.IsVisible = viewModel.SelectedScreen == "Barcode";
            BarcodeSettingsView.TranslationX = viewModel.SelectedScreen == "Barcode" ? 0 : -220;
            AddressPropertiesPanel.IsVisible = viewModel.SelectedScreen == "Address";
            AddressPropertiesPanel.TranslationX = viewModel.SelectedScreen == "Address" ? 0 : -220;
            TextPropertiesPanel.IsVisible = viewModel.SelectedScreen == "Text";
            TextPropertiesPanel.TranslationX = viewModel.SelectedScreen == "Text" ? 0 : -220;
            ShapePropertiesPanel.IsVisible = viewModel.SelectedScreen == "Shape";
            ShapePropertiesPanel.TranslationX = viewModel.SelectedScreen == "Shape" ? 0 : -220;
            ImagePropertiesPanel.IsVisible = viewModel.SelectedScreen == "Image";
            ImagePropertiesPanel.TranslationX = viewModel.SelectedScreen == "Image" ? 0 : -220;
            CounterPropertiesPanel.IsVisible = viewModel.SelectedScreen == "Counter";
            CounterPropertiesPanel.TranslationX = viewModel.SelectedScreen == "Counter" ? 0 : -220;
            DateTimePropertiesPanel.IsVisible = viewModel.SelectedScreen == "DateTime";
            DateTimePropertiesPanel.TranslationX = viewModel.SelectedScreen == "DateTime" ? 0 : -220;
            MainGrid.ColumnDefinitions[0].Width = viewModel.SelectedScreen == "None" ? new GridLength(0) : new GridLength(220);
        }
    }

    /// <summary>
    /// Called from btnReset. Size and ruler origin are copied back from CurrentLabelSize, then the
    /// canvas and its parent view are re-laid out before the rulers so the rulers use the new size.
    /// The tail repeats the zoom handling in OnViewModelPropertyChanged: selection and snaplines
    /// are cleared and counter previews are rebuilt.
    /// </summary>
    public void RefreshCanvas()
    {
        if (BindingContext is MainViewModel viewModel)
        {
            // Restore label size
            viewModel.LabelWidth = viewModel.CurrentLabelSize.Width;
            viewModel.LabelHeight = viewModel.CurrentLabelSize.Height;
            viewModel.RulerOriginX = viewModel.CurrentLabelSize.Left;
            viewModel.RulerOriginY = viewModel.CurrentLabelSize.Top;

            // Force layout and update rulers
            LabelCanvas.ForceLayout();
            if (LabelCanvas.Parent is View parent)
            {
                parent.ForceLayout();
            }
            UpdateRulers();

            // Unselect any selected object
            if (viewModel.SelectedLabelObject != null)
            {
                viewModel.SelectedLabelObject = null;
                LabelObject.ClearSelections(ObjectsContainer);
                ClearSnaplines();
            }

            // Update counter previews
            foreach (var obj in viewModel.LabelObjects.OfType<CounterLabelObject>())
            {
                UpdateCounterPreview(obj);
            }
        }
    }

    /// <summary>
    /// Empty text is always accepted. Otherwise the text must be digits with at most one period:
    /// "12.5", ".5" and "3." pass, but "1.2.3" or "-4" is rejected and the entry is set back to
    /// oldValue. Writing entry.Text can raise the entry's change event again with a valid value.
    /// </summary>
    private void DecimalEntryValidation(string newValue, string oldValue, Entry entry)
    {
        if (string.IsNullOrEmpty(newValue))
            return;
        // Allow only one period and numeric characters
        if (!System.Text.RegularExpressions.Regex.IsMatch(newValue, @"^\d*\.?\d*$"))
        {
            // Revert to old value
            entry.Text = oldValue;
        }
    }

    /// <summary>
    /// Builds a dot grid the size of the zoomed label and adds it behind the objects.
    /// InputTransparent keeps taps going to the canvas. The layout bounds use absolute pixels,
    /// which is why the layout flags are None.
    /// </summary>
    private void AddGridOverlay(LabelSize size, double zoom, double gridSizePixels)
    {
        var gridContainer = new AbsoluteLayout
        {
            WidthRequest = size.Width * zoom,
            HeightRequest = size.Height * zoom,
            InputTransparent = true,
            BackgroundColor = Colors.Transparent,
            ZIndex = -1 // Behind content
        };
        AbsoluteLayout.SetLayoutBounds(gridContainer, new Rect(0, 0, size.Width * zoom, size.Height * zoom));
        AbsoluteLayout.SetLayoutFlags(gridContainer, AbsoluteLayoutFlags.None);

        // Create only visible area dots based on size and zoom
        double visibleWidth = size.Width * zoom;
        double visibleHeight = size.Height * zoom;
        // Dots scale with zoom: 2 pixels across at zoom 1, 4 at zoom 2.
        double dotSize = 2 * zoom; // Dot size = 2px at 1x zoom

        // Only render dots within visible area
        for (double x = gridSizePixels; x < visibleWidth; x += gridSizePixels)
        {
            for (double y = gridSizePixels; y < visibleHeight; y += gridSizePixels)
            {
                // Create small green dot at this gridline intersection
                var dot = new BoxView
                {
                    WidthRequest = dotSize,
                    HeightRequest = dotSize,
                    Color = Color.FromArgb("#00FF00"), // Pure green
                    InputTransparent = true
                };

                // Position dot centered at intersection
                double dotX = x - (dotSize / 2);
                // Each dot is shifted back by half its size so it is centered on the intersection:
                // with a 4-pixel dot at x = 10, it spans 8 to 12.
                double dotY = y - (dotSize / 2);
                AbsoluteLayout.SetLayoutBounds(dot, new Rect(dotX, dotY, dotSize, dotSize));
                AbsoluteLayout.SetLayoutFlags(dot, AbsoluteLayoutFlags.None);
                gridContainer.Children.Add(dot);
            }
        }

        // A new container is added on every call. Nothing here removes an earlier one.
        LabelCanvas.Add(gridContainer);
    }

    /// <summary>
    /// Draws four 1-pixel red guide lines at 20% opacity, each spanning the full zoomed label.
    /// Right and bottom guides are measured in from the far edges. For example, width 100, right
    /// margin 5 and zoom 2 put the right guide at x = 200 − 10 = 190.
    /// </summary>
    private void AddMarginGuides(LabelSize size, double zoom)
    {
        var marginLeft = size.MarginLeft * zoom;
        var marginTop = size.MarginTop * zoom;
        var marginRight = size.MarginRight * zoom;
        var marginBottom = size.MarginBottom * zoom;

        // Left margin
        LabelCanvas.Add(new BoxView
        {
            WidthRequest = 1,
            HeightRequest = size.Height * zoom,
            Color = Colors.Red,
            InputTransparent = true,
            Opacity = 0.2,
            ZIndex = 1
        });
        // Children.Last() is the view just added, so each SetLayoutBounds and SetLayoutFlags call
        // must follow its Add directly. Nothing may be added to LabelCanvas in between.
        AbsoluteLayout.SetLayoutBounds((View)LabelCanvas.Children.Last(), new Rect(marginLeft, 0, 1, size.Height * zoom));
        AbsoluteLayout.SetLayoutFlags((View)LabelCanvas.Children.Last(), AbsoluteLayoutFlags.None);

        // Right margin
        LabelCanvas.Add(new BoxView
        {
            WidthRequest = 1,
            HeightRequest = size.Height * zoom,
            Color = Colors.Red,
            InputTransparent = true,
            Opacity = 0.2,
            ZIndex = 1
        });
        AbsoluteLayout.SetLayoutBounds((View)LabelCanvas.Children.Last(), new Rect(size.Width * zoom - marginRight, 0, 1, size.Height * zoom));
        AbsoluteLayout.SetLayoutFlags((View)LabelCanvas.Children.Last(), AbsoluteLayoutFlags.None);

        // Top margin
        LabelCanvas.Add(new BoxView
        {
            WidthRequest = size.Width * zoom,
            HeightRequest = 1,
            Color = Colors.Red,
            InputTransparent = true,
            Opacity = 0.2,
            ZIndex = 1
        });
        AbsoluteLayout.SetLayoutBounds((View)LabelCanvas.Children.Last(), new Rect(0, marginTop, size.Width * zoom, 1));
        AbsoluteLayout.SetLayoutFlags((View)LabelCanvas.Children.Last(), AbsoluteLayoutFlags.None);

        // Bottom margin
        LabelCanvas.Add(new BoxView
        {
            WidthRequest = size.Width * zoom,
            HeightRequest = 1,
            Color = Colors.Red,
            InputTransparent = true,
            Opacity = 0.2,
            ZIndex = 1
        });
        AbsoluteLayout.SetLayoutBounds((View)LabelCanvas.Children.Last(), new Rect(0, size.Height * zoom - marginBottom, size.Width * zoom, 1));
        AbsoluteLayout.SetLayoutFlags((View)LabelCanvas.Children.Last(), AbsoluteLayoutFlags.None);
    }

    /// <summary>
    /// Centers a square handle on one corner of the container. With handleSize 8 on a 100×40
    /// container, "topright" goes to (96, −4) and "bottomleft" to (−4, 36). Matching is
    /// case-insensitive. An unknown position returns without moving the handle.
    /// </summary>
    private void PositionResizeHandle(Border handle, string position, double containerWidth, double containerHeight, double handleSize)
    {
        double x, y;

        switch (position.ToLower())
        {
            case "topleft":
                x = -handleSize / 2;
                y = -handleSize / 2;
                break;
            case "topright":
                x = containerWidth - handleSize / 2;
                y = -handleSize / 2;
                break;
            case "bottomleft":
                x = -handleSize / 2;
                y = containerHeight - handleSize / 2;
                break;
            case "bottomright":
                x = containerWidth - handleSize / 2;
                y = containerHeight - handleSize / 2;
                break;
            default:
                return;
        }

        AbsoluteLayout.SetLayoutBounds(handle, new Rect(x, y, handleSize, handleSize));
    }

    private void UpdateResizeHandlePositions(AbsoluteLayout container, double width, double height)
    {
        // Handles are found by an AutomationId that starts with "ResizeHandle". The corner name
        // comes from stripping "ResizeHandle_", so "ResizeHandle_BottomRight" becomes
        // "BottomRight", which PositionResizeHandle lowercases.
        var handleSize = 8.0;

        foreach (var child in container.Children)
        {
            if (child is Border handle && handle.AutomationId.StartsWith("ResizeHandle"))
            {
                var position = handle.AutomationId.Replace("ResizeHandle_", "");
                PositionResizeHandle(handle, position, width, height, handleSize);
            }
        }
    }

    private void UpdateResizeHandlesVisibility(AbsoluteLayout container, bool visible)
    {
        foreach (var child in container.Children)
        {
            // Uses the same AutomationId prefix as UpdateResizeHandlePositions, so only corner
            // handles are shown or hidden and the object's content is untouched.
            if (child is Border handle && handle.AutomationId.StartsWith("ResizeHandle"))
            {
                handle.IsVisible = visible;
            }
        }
    }

    private void AddResizeGesture(Border handle, LabelObject obj, string position)
    {
        // The handle must already be a child of an AbsoluteLayout when this runs, because its
        // Parent is cast directly. Each call adds another recognizer, so calling it twice for one
        // handle doubles the pan events.
        var container = (AbsoluteLayout)handle.Parent;
        var detector = new PanGestureRecognizer();
        handle.GestureRecognizers.Add(detector);

        detector.PanUpdated += (s, e) => OnResizeHandlePan(obj, position, e);

        // Also add to container for consistent handling
        container.AutomationId = "Resizable";
    }


    // RESIZE HANDLER
    private void OnResizeHandlePan(LabelObject obj, string position, PanUpdatedEventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;

        // ZoomLevel is a percentage: 150 becomes a factor of 1.5. Sizes in the model are
        // multiplied by this factor to get canvas pixels and divided by it to go back.
        double zoom = viewModel.ZoomLevel / 100.0;

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                // If this is a barcode object, set original size on resize start
                if (obj is BarcodeLabelObject barcodeObjStart)
                {
                    // Barcodes record their original size when a resize begins.
                    barcodeObjStart.SetOriginalSizeCommand.Execute(null);
                }
                break;

            case GestureStatus.Running:
                var container = (AbsoluteLayout)obj.Container!;
                // Minimum sizes are stored in model units and scaled here so the clamp works in
                // canvas pixels.
                var minWidth = obj.MinWidth * zoom;
                var minHeight = obj.MinHeight * zoom;

                double newWidth = container.WidthRequest;
                double newHeight = container.HeightRequest;
                double newX = AbsoluteLayout.GetLayoutBounds(container).X;
                double newY = AbsoluteLayout.GetLayoutBounds(container).Y;

                // Calculate size changes based on handle position
                switch (position.ToLower())
                {
                    case "topleft":
                        newWidth = Math.Max(minWidth, container.WidthRequest - e.TotalX);
                        newHeight = Math.Max(minHeight, container.HeightRequest - e.TotalY);
                        newX += e.TotalX;
                        break;
                    case "topright":
                        newWidth = Math.Max(minWidth, container.WidthRequest + e.TotalX);
                        newHeight = Math.Max(minHeight, container.HeightRequest - e.TotalY);
                        break;
                    case "bottomleft":
                        newWidth = Math.Max(minWidth, container.WidthRequest - e.TotalX);
                        newHeight = Math.Max(minHeight, container.HeightRequest + e.TotalY);
                        newX += e.TotalX;
                        break;
                    case "bottomright":
                        newWidth = Math.Max(minWidth, container.WidthRequest + e.TotalX);
                        newHeight = Math.Max(minHeight, container.HeightRequest + e.TotalY);
                        break;
                }

                // Update PropertyPanel entries with current object values
                UpdatePositionSizePanel(obj);

                // Update container
                container.WidthRequest = newWidth;
                container.HeightRequest = newHeight;

                // Snapping is on whenever SnaplinesCommand reports it can execute.
                var snapping = viewModel.SnaplinesCommand.CanExecute(0);

                // Check snapping for left and right position
                if (snapping)
                {
                    // A left edge within 2 pixels of 0 snaps to 0. For a left handle the width
                    // absorbs the shift: X 1.5 and width 80 become X 0 and width 81.5, so the
                    // right edge stays put.
                    if (Math.Abs(newX) < 2)
                    {
                        if (position.ToLower() == "topleft" || position.ToLower() == "bottomleft")
                        {
                            newWidth += newX; // Adjust width to move left edge to 0
                        }
                        newX = 0;
                    }
                    else if (Math.Abs(viewModel.LabelWidth * zoom - (newX + newWidth)) < 2)
                    {
                        // Near the right label edge, right handles stretch the width to reach it.
                        // For other handles X is moved instead so the object's right edge lands on
                        // LabelWidth × zoom.
                        if (position.ToLower() == "topright" || position.ToLower() == "bottomright")
                        {
                            newWidth = viewModel.LabelWidth * zoom - newX; // Adjust width to move right edge to LabelWidth
                        }
                        newX = viewModel.LabelWidth * zoom - newWidth;
                    }
                }
                // Bounds are applied after snapping, so the container shows the snapped position
                // and size.
                AbsoluteLayout.SetLayoutBounds(container, new Rect(newX, newY, newWidth, newHeight));

                // See if snapping for top and bottom position
                if (snapping)
                {
                    // Update dashed snaplines to reflect adjusted position
                    UpdateSnaplines(obj, viewModel.ZoomLevel / 100.0);
                }

                // See if we need to update an associated barcode
                if (obj is BarcodeLabelObject barcodeObj && barcodeObj.Content != null)
                {
                    // Calculate target size
                    double targetWidth = newWidth / zoom;
                    double targetHeight = newHeight / zoom;

                    // Generate and update the barcode ImageSources
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var currentZoom = viewModel.ZoomLevel;
                            var (newWidth3x, newHeight3x, newLabelsPerNumber) = await viewModel.UpdateBarcodeImageSourceAsync(barcodeObj, barcodeObj.Content, targetWidth, targetHeight);

                            // Apply changes on UI thread
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                if (currentZoom != viewModel.ZoomLevel)
                                    return;

                                barcodeObj.Width = newWidth3x;
                                barcodeObj.Height = newHeight3x;

                                if (barcodeObj.LabelsPerNumber != newLabelsPerNumber)
                                {
                                    barcodeObj.LabelsPerNumber = newLabelsPerNumber;
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"GenerateBarcodeAsync: {ex.Message}");
                        }
                    });
                    // Update PropertyPanel entries with current object values
                    UpdatePositionSizePanel(obj);
                }
                else if (obj is CounterLabelObject counterObj)
                {
                    // Calculate target size and update CounterLabelObject Width/Height
                    double targetWidth = newWidth / zoom;
                    double targetHeight = newHeight / zoom;
                    // Counters and other objects store the unzoomed size directly, so their model
                    // matches the container at once, without regeneration.
                    counterObj.Width = targetWidth;
                    counterObj.Height = targetHeight;
                    UpdatePositionSizePanel(obj);
                }
                else if (obj is LabelObject labelObject)
                {
                    labelObject.Width = newWidth / zoom;
                    labelObject.Height = newHeight / zoom;
                    UpdatePositionSizePanel(obj);
                }
                break;

            case GestureStatus.Completed:
                // If this is an image object, apply the resize to create compressed bitmap
                if (obj is ImageLabelObject imageObj)
                {
                    // Get current container size and calculate target dimensions
                    var currentContainer = (AbsoluteLayout)imageObj.Container!;
                    // On release an image is resized from the container's laid-out Width and
                    // Height rather than its requested size. The resize task is not awaited.
                    double currentZoom = viewModel.ZoomLevel / 100.0;
                    double targetWidth = currentContainer.Width / currentZoom;
                    double targetHeight = currentContainer.Height / currentZoom;

                    // Apply the resize to create a new compressed bitmap
                    _ = imageObj.ApplyResizeAsync(targetWidth, targetHeight);
                    UpdatePositionSizePanel(obj);
                }
                break;
        }
    }

    // OBJECT HANDLER
    private void OnObjectTapped(LabelObject obj)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;

        _selectedObject = obj;
        // Selection only changes when the object's parent stack has ZIndex 0. Otherwise the
        // earlier SelectedLabelObject stays, while the type checks below that test obj still run.
        var parentStack = obj?.Container?.Parent as VerticalStackLayout;
        // Do not select barcode on label while ZOrder (being moved)
        if (parentStack?.ZIndex == 0)
        {
            viewModel.SelectedLabelObject = obj;
            // Arms are tested top to bottom, so an object matching more than one type takes the
            // first arm. Anything unmatched gets "None", which collapses the panel column.
            viewModel.SelectedScreen = obj switch
            {
                BarcodeLabelObject _ => "Barcode",
                AddressLabelObject _ => "Address",
                ImageLabelObject _ => "Image",
                ShapeLabelObject _ => "Shape",
                CounterLabelObject _ => "Counter",
                DateTimeLabelObject _ => "DateTime",
                TextLabelObject _ => "Text",
                _ => "None"
            };
        }

        // Handle different object types
        if (viewModel.SelectedLabelObject is ImageLabelObject imageObj)
        {
            // Get the last fitted dimensions from the image object
            double lastFittedWidth = imageObj.LastFittedWidth;
            double lastFittedHeight = imageObj.LastFittedHeight;

            // Update the ImageLabelObject's sizes in mm
            imageObj.Width = (imageObj.OriginalSize.Width / viewModel.SourceDPI) * 25.4;
            imageObj.Height = (imageObj.OriginalSize.Height / viewModel.SourceDPI) * 25.4;

            // Set the view's size to match the last fitted dimensions
            var container = (AbsoluteLayout)imageObj.Container!;
            container.WidthRequest = lastFittedWidth;
            container.HeightRequest = lastFittedHeight;

            // Refresh the view to ensure it uses the bitmap in memory
            imageObj.RefreshViewUI();

            // Update the UI with the current properties
            viewModel.UpdateImageProperties();
        }

        // Update rotation buttons for TextLabelObject
        if (obj is TextLabelObject textObj)
        {
            // Button highlighting follows the tapped object's rotation even when the selection was
            // not changed above.
            UpdateRotationButtons(textObj.Rotation);
        }

        // Update ExternalAddressInfo Picker
        if (obj is AddressLabelObject addressObj)
        {
            ResetAddresses(isExisting: true);
            UpdateAddressListPicker(isExisting: true);

            UpdateAddressRotationButtons(addressObj.Rotation);
        }

        if (obj is BarcodeLabelObject barcodeObj)
        {
            // Hides empty address rows and pushes the selected address into the barcode before the
            // IMB fields are filled in.
            UpdateSelectedAddress();
            if (barcodeObj.AddressData != null || !string.IsNullOrEmpty(barcodeObj.AddressData?.IMB))
            {
                // We seem to miss some values with async GenerateIMBSerialNumberAsync call,
                // So, lets try getting them here and updating them on the barcodeViewModel if they're empty.
                if (string.IsNullOrEmpty(viewModel.ImbBarcodeId))
                    viewModel.ImbBarcodeId = barcodeObj.AddressData.ImbBarcodeId;
                if (string.IsNullOrEmpty(viewModel.ImbServiceType))
                    viewModel.ImbServiceType = barcodeObj.AddressData.ImbServiceType;
                if (string.IsNullOrEmpty(viewModel.ImbMailerId))
                    viewModel.ImbMailerId = barcodeObj.AddressData.ImbMailerId;
                if (string.IsNullOrEmpty(viewModel.ImbSerialNumber))
                    viewModel.ImbSerialNumber = barcodeObj.AddressData.ImbSerialNumber;
            }
            // The content has its spaces removed and is split by PadLeftZeroToImbBarcodeId into at
            // least four parts (indexes 0 to 3), which overwrite the four IMB fields.
            if (barcodeObj.Content?.Length > 0)
            {
                // Fix empty entries in barcodeViewModel
                var formattedId = IMBLogic.PadLeftZeroToImbBarcodeId(barcodeObj.Content?.Replace(" ", ""), addEmptyIDAnyway: true);
                viewModel.ImbBarcodeId = formattedId[0];
                viewModel.ImbServiceType = formattedId[1];
                viewModel.ImbMailerId = formattedId[2];
                viewModel.ImbSerialNumber = formattedId[3];
            }
            // The display id is rebuilt only when service type, mailer id and serial number are
            // all non-empty. It holds the four padded parts joined by single spaces.
            if (viewModel.ImbServiceType?.Length > 0 && viewModel.ImbMailerId?.Length > 0 && viewModel.ImbSerialNumber?.Length > 0)
            {
                // Format the properties and set the barcodeViewModel.BarcodeId
                var formattedId = IMBLogic.PadLeftZeroToImbBarcodeId($"{viewModel.ImbServiceType}{viewModel.ImbMailerId}{viewModel.ImbSerialNumber}", addEmptyIDAnyway: true);
                // Update the ImbBarcodeId
                viewModel.ImbBarcodeId = $"{formattedId[0]} {formattedId[1]} {formattedId[2]} {formattedId[3]}";
            }
        }
    }

    private void OnObjectPan(LabelObject obj, View container, PanUpdatedEventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;

        // Zoom factor used for the label-edge snap targets.
        double zoom = viewModel.ZoomLevel / 100.0;

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                // Captures the container's layout origin once, so Running can use the cumulative
                // totals without drift.
                _dragStartX = AbsoluteLayout.GetLayoutBounds(container).X;
                _dragStartY = AbsoluteLayout.GetLayoutBounds(container).Y;
                break;

            case GestureStatus.Running:
                // Shift the container
                var newX = _dragStartX + e.TotalX;
                var newY = _dragStartY + e.TotalY;

                // Update PropertyPanel entries with current object values
                UpdatePositionSizePanel(obj);

                if (viewModel.SnaplinesCommand.CanExecute(0))
                {
                    // Check snapping for left
                    if (Math.Abs(newX) < 2)
                    {
                        newX = 0;
                    }
                    // Check snapping for right
                    if (Math.Abs(viewModel.LabelWidth * zoom - (newX + container.Width)) < 2)
                    {
                        newX = viewModel.LabelWidth * zoom - container.Width;
                    }
                    // Check snapping for top
                    if (Math.Abs(newY) < 2)
                    {
                        newY = 0;
                    }
                    // Check snapping for bottom
                    if (Math.Abs(viewModel.LabelHeight * zoom - (newY + container.Height)) < 2)
                    {
                        newY = viewModel.LabelHeight * zoom - container.Height;
                    }
                }
                // See if snapping for left and right position
                AbsoluteLayout.SetLayoutBounds(container, new Rect(newX, newY, container.Width, container.Height));

                // See if snapping for top and bottom position
                if (viewModel.SnaplinesCommand.CanExecute(0))
                {
                    // Update dashed snaplines to reflect adjusted position
                    UpdateSnaplines(obj, viewModel.ZoomLevel / 100.0);
                }
                break;

            case GestureStatus.Completed:
                // Update barcode's conveyProps.ImbValue if IMB object's position or size changes
                if (obj is BarcodeLabelObject barcodeObj && barcodeObj.AddressData?.IMB != null && _imbFollowed.TryAdd(barcodeObj.AddressData, barcodeObj))
                {
                    barcodeObj.AddressData.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(AddressData.IMB))
                        {
                            // The conversion's out values are discarded. Only its success decides
                            // the result: ExternalImbValue mirrors IMB when IMB converts, and
                            // becomes null when it does not.
                            var updated = IMBLogic.ConvertImbToConveyType(
                                barcodeObj.AddressData?.IMB,
                                out uint trayId,
                                out uint stackerId,
                                out uint encoderId,
                                out ulong chuteId,
                                out int receptNum);
                            barcodeObj.AddressData.ExternalImbValue = updated ? barcodeObj.AddressData.IMB : null;
                        }
                    };
                }
                // If it's an image, remove offset, leaving top/bottom spacing
                if (obj is ImageLabelObject imageObj)
                {
                    // The image's internal offsets are reset to 0 after a move. Top and bottom
                    // spacing are copied from the parent stack's margins, and are 0 when there is
                    // no parent stack.
                    var imageParentStack = imageObj.Container?.Parent as VerticalStackLayout;
                    imageObj.TopOffset = 0;
                    imageObj.LeftOffset = 0;
                    imageObj.TopSpacing = imageParentStack?.Margin.Top ?? 0;
                    imageObj.BottomSpacing = imageParentStack?.Margin.Bottom ?? 0;

                    // Draw the image inside the container
                    var image = (container as Layout)?.Children.OfType<Image>().FirstOrDefault();
                    if (image != null)
                    {
                        // Removes the image's margin inside its container to match the zeroed
                        // offsets.
                        image.Margin = new Thickness(0);
                    }
                }

                // Update PropertyPanel entries with current object values
                UpdatePositionSizePanel(obj);

                // Clear snaplines with a brief delay
                _ = Task.Delay(250).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(ClearSnaplines));
                // State is recorded once on release, not on every Running update.
                viewModel.RecordState();
                break;
        }
    }

    /// <summary>
    /// Rebuilds every snapline from scratch. The dragged container's bounds are compared with each
    /// view inside stacks of ObjectsContainer whose ZIndex is 2, using a 2-pixel tolerance, and
    /// then with the label edges.
    /// </summary>
    private void UpdateSnaplines(LabelObject draggedObj, double zoom)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;

        // Clear existing snaplines
        ClearSnaplines();

        var container = (AbsoluteLayout?)draggedObj.Container;
        if (container == null)
            return;

        var draggedBounds = AbsoluteLayout.GetLayoutBounds(container);

        // Define snapline color (defaults to Blue if unset)
        Color snaplineColor = draggedObj.SnaplineColor ?? Colors.Blue;

        // Check for horizontal and vertical alignment with other objects
        foreach (var item in ObjectsContainer)
        {
            // Only stacks with ZIndex 2 take part; other items in ObjectsContainer are skipped.
            if (!(item is VerticalStackLayout stack && stack.ZIndex == 2))
                continue;

            foreach (var obj in stack.Children)
            {
                if (obj is not View otherView || otherView == container)
                    continue;

                var otherBounds = AbsoluteLayout.GetLayoutBounds(otherView);

                // Horizontal alignment (top or bottom edges)
                if (Math.Abs(draggedBounds.Top - otherBounds.Top) < 2)
                {
                    // Positions are divided by zoom because the Draw methods multiply by it again.
                    // A match at top 60 pixels with zoom 2 passes 30, which is drawn at 60.
                    DrawHorizontalSnapline(otherBounds.Top / zoom, ObjectsContainer.WidthRequest, zoom, snaplineColor);
                }
                if (Math.Abs(draggedBounds.Bottom - otherBounds.Bottom) < 2)
                {
                    DrawHorizontalSnapline(otherBounds.Bottom / zoom, ObjectsContainer.WidthRequest, zoom, snaplineColor);
                }

                // Vertical alignment (left or right edges)
                if (Math.Abs(draggedBounds.Left - otherBounds.Left) < 2)
                {
                    DrawVerticalSnapline(otherBounds.Left / zoom, ObjectsContainer.HeightRequest, zoom, snaplineColor);
                }
                if (Math.Abs(draggedBounds.Right - otherBounds.Right) < 2)
                {
                    DrawVerticalSnapline(otherBounds.Right / zoom, ObjectsContainer.HeightRequest, zoom, snaplineColor);
                }
            }
        }

        // Check alignment with label edges
        if (draggedBounds.Left < 2)
            DrawVerticalSnapline(0, ObjectsContainer.HeightRequest, zoom, snaplineColor);
        if (draggedBounds.Right > ObjectsContainer.WidthRequest - 2)
            DrawVerticalSnapline(viewModel.LabelWidth, ObjectsContainer.HeightRequest, zoom, snaplineColor);
        if (draggedBounds.Top < 2)
            DrawHorizontalSnapline(0, ObjectsContainer.WidthRequest, zoom, snaplineColor);
        if (draggedBounds.Bottom > ObjectsContainer.HeightRequest - 2)
            DrawHorizontalSnapline(viewModel.LabelHeight, ObjectsContainer.WidthRequest, zoom, snaplineColor);
    }

    /// <summary>
    /// Draws a 1-pixel line across the full given height at model x scaled by zoom. The "Snaplines"
    /// AutomationId is what ClearSnaplines matches on.
    /// </summary>
    private void DrawVerticalSnapline(double x, double canvasHeight, double zoom, Color color)
    {
        // Draw vertical snapline from 0 to canvasHeight
        LabelCanvas.Add(new BoxView
        {
            WidthRequest = 1,
            HeightRequest = canvasHeight,
            Color = color,
            InputTransparent = true,
            ZIndex = 1,
            AutomationId = "Snaplines",
        });
        AbsoluteLayout.SetLayoutBounds((View)LabelCanvas.Children.Last(), new Rect(x * zoom, 0, 1, canvasHeight));
        AbsoluteLayout.SetLayoutFlags((View)LabelCanvas.Children.Last(), AbsoluteLayoutFlags.None);
    }

    /// <summary>
    /// Horizontal version of DrawVerticalSnapline: model y is scaled by zoom and the line spans
    /// canvasWidth.
    /// </summary>
    private void DrawHorizontalSnapline(double y, double canvasWidth, double zoom, Color color)
    {
        // Draw horizontal snapline from 0 to canvasWidth
        LabelCanvas.Add(new BoxView
        {
            WidthRequest = canvasWidth,
            HeightRequest = 1,
            Color = color,
            InputTransparent = true,
            ZIndex = 1,
            AutomationId = "Snaplines",
        });
        AbsoluteLayout.SetLayoutBounds((View)LabelCanvas.Children.Last(), new Rect(0, y * zoom, canvasWidth, 1));
        AbsoluteLayout.SetLayoutFlags((View)LabelCanvas.Children.Last(), AbsoluteLayoutFlags.None);
    }

    private void ClearSnaplines()
    {
        // Remove previous snaplines
        var snaplineViews = LabelCanvas.Children
            .Where(v => v.AutomationId == "Snaplines")
            .ToList();
        if (snaplineViews.Any())
        {
            foreach (var view in snaplineViews)
            {
                LabelCanvas.Remove(view);
            }
        }
    }

    private void OnFileMenuClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            // Each menu button toggles: clicking "File" while File is open sets ActiveMenu to "",
            // which closes it, and clicking it again reopens it. Clicking a different menu simply
            // switches to that one.
            viewModel.ActiveMenu = viewModel.ActiveMenu == "File" ? "" : "File";
        }
    }

    private void OnEditMenuClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = viewModel.ActiveMenu == "Edit" ? "" : "Edit";
        }
    }

    private void OnInsertMenuClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = viewModel.ActiveMenu == "Insert" ? "" : "Insert";
        }
    }

    private void OnLayoutMenuClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = viewModel.ActiveMenu == "Layout" ? "" : "Layout";
        }
    }

    private void OnViewMenuClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = viewModel.ActiveMenu == "View" ? "" : "View";
        }
    }

    private void OnHelpMenuClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = viewModel.ActiveMenu == "Help" ? "" : "Help";
        }
    }

    private void OnAddLabelSizeClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            // Label-size actions close the open menu before running their command.
            viewModel.ActiveMenu = "";
            viewModel.AddNewLabelSizeCommand.Execute(null);
        }
    }

    private void OnCopyLabelSizeClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = "";
            viewModel.CopyLabelSizeCommand.Execute(null);
        }
    }

    private void OnDeleteLabelSizeClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = "";
            viewModel.DeleteLabelSizeCommand.Execute(null);
        }
    }

    private void OnRenameLabelSizeClicked(object sender, EventArgs e)
    {
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ActiveMenu = "";
            // The callback runs with the name entered in the rename alert. If the command cannot
            // execute for that name, nothing happens. After a rename the picker option is
            // reselected and the label reloaded so the picker shows the new name, then a
            // confirmation is awaited.
            viewModel.ShowRenameAlert(async newName =>
            {
                if (!viewModel.RenameLabelSizeCommand.CanExecute(newName))
                {
                    return;
                }
                await viewModel.RenameLabelSizeCommand.ExecuteAsync(newName);
                // Force picker to update by reloading the current label
                viewModel.LabelSize = viewModel.GetCurrentLabelSizePickerOption();
                viewModel.LoadLabel();

                await DisplayAlert("Success", $"Label size renamed to {viewModel.SaveLabelSizeName}", "OK");
            });
        }
    }

    private void SetTextRotation(double rotation)
    {
        // Rotation applies only to a selected text object. The comparison uses Rotation modulo
        // 360, so a stored 450 already counts as 90 and a request for 90 is ignored.
        if (BindingContext is not MainViewModel viewModel)
            return;

        // Only apply to TextLabelObject
        if (viewModel.SelectedLabelObject is not TextLabelObject textObj)
            return;

        // Ignore if already selected
        if (textObj.Rotation % 360 == rotation)
            return;

        // Update the rotation
        textObj.Rotation = rotation;

        // Reset layout to re-evaluate bounds
        AbsoluteLayout.SetLayoutBounds(textObj.Container, new Rect(0, 0, 1, 1));
        textObj.UpdateTextFormatting();

        UpdateRotationButtons(rotation);
        viewModel.RecordState();
    }

    /// <summary>
    /// Highlights exactly one orientation button and clears the other.
    /// </summary>
    private void UpdateOrientationButtons(bool isVertical)
    {
        if (isVertical)
        {
            btnOrientationVertical.BorderWidth = 2;
            btnOrientationVertical.BorderColor = Colors.Blue;
            btnOrientationVertical.BackgroundColor = Colors.LightBlue;

            btnOrientationHorizontal.BorderWidth = 0;
            btnOrientationHorizontal.BorderColor = Colors.Transparent;
            btnOrientationHorizontal.BackgroundColor = Colors.Transparent;
        }
        else
        {
            btnOrientationHorizontal.BorderWidth = 2;
            btnOrientationHorizontal.BorderColor = Colors.Blue;
            btnOrientationHorizontal.BackgroundColor = Colors.LightBlue;

            btnOrientationVertical.BorderWidth = 0;
            btnOrientationVertical.BorderColor = Colors.Transparent;
            btnOrientationVertical.BackgroundColor = Colors.Transparent;
        }
    }

    private void UpdateRotationButtons(double rotation)
    {
        // Reset all buttons to default state
        Rotation0Button.BorderWidth = 0;
        Rotation0Button.BorderColor = Colors.Transparent;
        Rotation0Button.BackgroundColor = Colors.Transparent;

        Rotation90Button.BorderWidth = 0;
        Rotation90Button.BorderColor = Colors.Transparent;
        Rotation90Button.BackgroundColor = Colors.Transparent;

        Rotation180Button.BorderWidth = 0;
        Rotation180Button.BorderColor = Colors.Transparent;
        Rotation180Button.BackgroundColor = Colors.Transparent;

        Rotation270Button.BorderWidth = 0;
        Rotation270Button.BorderColor = Colors.Transparent;
        Rotation270Button.BackgroundColor = Colors.Transparent;

        // Highlight the active button based on rotation
        switch (rotation % 360)
        {
            case 0:
                Rotation0Button.BorderWidth = 2;
                Rotation0Button.BorderColor = Colors.Blue;
                Rotation0Button.BackgroundColor = Colors.LightBlue;
                break;
            case 90:
                Rotation90Button.BorderWidth = 2;
                Rotation90Button.BorderColor = Colors.Blue;
                Rotation90Button.BackgroundColor = Colors.LightBlue;
                break;
            case 180:
                Rotation180Button.BorderWidth = 2;
                Rotation180Button.BorderColor = Colors.Blue;
                Rotation180Button.BackgroundColor = Colors.LightBlue;
                break;
            case 270:
                Rotation270Button.BorderWidth = 2;
                Rotation270Button.BorderColor = Colors.Blue;
                Rotation270Button.BackgroundColor = Colors.LightBlue;
                break;
        }
    }

    private void UpdateTextStyleButton(Button button, bool isActive)
    {
        // Active style buttons use a dark blue border, unlike the plain blue used for alignment
        // and rotation buttons.
        button.BorderWidth = isActive ? 2 : 0;
        button.BorderColor = isActive ? Colors.DarkBlue : Colors.Transparent;
        button.BackgroundColor = isActive ? Colors.LightBlue : Colors.Transparent;
    }

    private void SetTextAlignment(TextAlignmentOption alignment)
    {
        // Same pattern as rotation: only for a selected text object, skipped when the alignment is
        // unchanged, then applied, highlighted and recorded.
        if (BindingContext is not MainViewModel viewModel)
            return;

        // Only apply to TextLabelObject
        if (viewModel.SelectedLabelObject is not TextLabelObject textObj)
            return;

        // Ignore if already selected
        if (textObj.TextAlignmentOption == alignment)
            return;

        // Update handler
        textObj.TextAlignmentOption = alignment;

        // Apply text alignment to the label inside the Border
        textObj.UpdateTextFormatting();
        UpdateTextAlignmentButtons(alignment);
        viewModel.RecordState();
    }

    private void UpdateTextAlignmentButtons(TextAlignmentOption alignment)
    {
        AlignLeftButton.BorderWidth = 0;
        AlignLeftButton.BorderColor = Colors.Transparent;
        AlignLeftButton.BackgroundColor = Colors.Transparent;

        AlignCenterButton.BorderWidth = 0;
        AlignCenterButton.BorderColor = Colors.Transparent;
        AlignCenterButton.BackgroundColor = Colors.Transparent;

        AlignRightButton.BorderWidth = 0;
        AlignRightButton.BorderColor = Colors.Transparent;
        AlignRightButton.BackgroundColor = Colors.Transparent;

        switch (alignment)
        {
            case TextAlignmentOption.Left:
                AlignLeftButton.BorderWidth = 2;
                AlignLeftButton.BorderColor = Colors.Blue;
                AlignLeftButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Center:
                AlignCenterButton.BorderWidth = 2;
                AlignCenterButton.BorderColor = Colors.Blue;
                AlignCenterButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Right:
                AlignRightButton.BorderWidth = 2;
                AlignRightButton.BorderColor = Colors.Blue;
                AlignRightButton.BackgroundColor = Colors.LightBlue;
                break;
        }
    }

    private void OnTextColorTapped(object sender, TappedEventArgs e)
    {
        if (BindingContext is MainViewModel viewModel && viewModel.SelectedLabelObject is TextLabelObject textObj)
        {
            // Every update happens inside the callback, so the text object, its preview and the
            // recorded state change only when PickColor invokes it with a color.
            viewModel.PickColor(c =>
            {
                textObj.TextColor = c;
                textObj.UpdateTextFormatting();
                TextColorPreview.Background = new SolidColorBrush(textObj.TextColor);
                viewModel.RecordState();
            });
        }
    }

    private void OnTextBackgroundTapped(object sender, TappedEventArgs e)
    {
        if (BindingContext is MainViewModel viewModel && viewModel.SelectedLabelObject is TextLabelObject textObj)
        {
            viewModel.PickColor(c =>
            {
                textObj.BackgroundColor = c;
                textObj.UpdateTextFormatting();
                TextBackgroundPreview.Background = new SolidColorBrush(textObj.BackgroundColor);
                viewModel.RecordState();
            });
        }
    }

    private void MapSelectedAddressesToAddressData(int addressIndex, int pickerItemSelectedIndex, bool isAdd, bool deselectAll, bool selectAll)
    {
        // A negative index always yields a new AddressData. Otherwise the address panel's binding
        // context is used when it is an AddressData, with a new one as the fallback.
        AddressData ad = addressIndex >= 0 ? AddressPropertiesPanel.BindingContext as AddressData ?? new AddressData() : new AddressData();
        DeselectAllObjects();
        SetAddressRotation(ad != null ? ad.Rotation : 0.0);
        UpdateSelectedAddress();
    }

    private void UpdateSelectedAddress()
    {
        // Acts only when a barcode is selected. Its container's parent stack is expected to hold a
        // prompted-address stack at index 0 and an existing-address stack at index 1.
        if (BindingContext is MainViewModel viewModel && viewModel.SelectedLabelObject is BarcodeLabelObject barcodeObj)
        {
            var stackLayout = barcodeObj.Container?.Parent as VerticalStackLayout;
            if (stackLayout == null)
                return;

            // Get stacks for existing address(es), prompted address labels, imb barcode
            var promptSL = stackLayout.Children[0] as VerticalStackLayout;
            var existSL = stackLayout.Children[1] as VerticalStackLayout;
            if (promptSL == null || existSL == null)
                return;

            // Check for empty info rows, hide
            var promptChildren = promptSL.Children.ToList();
            // Each row stack is shown only when it has at least one child, so empty rows take no
            // space.
            foreach (var viewInfo in promptChildren)
            {
                if (viewInfo is VerticalStackLayout vs)
                {
                    vs.IsVisible = vs.Children.Count > 0;
                }
            }
            // Check for empty info rows, hide
            var existChildren = existSL.Children.ToList();
            foreach (var viewInfo in existChildren)
            {
                if (viewInfo is VerticalStackLayout vs)
                {
                    vs.IsVisible = vs.Children.Count > 0;
                }
            }

            // Set SelectiveZipCode to the selected address in order to generate IMB barcode and fill out barcode view model
            barcodeObj.UpdateBarcodeAddress(barcodeObj);
        }
    }

    private void ResetAddresses(bool isExisting = false)
    {
        // Acts only when a barcode is selected. isExisting picks the existing-address pair of
        // stacks or the prompted pair.
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj)
            return;

        var logoInfo = isExisting ? BarcodeSettingsView.ExistLogoInfo as VerticalStackLayout : BarcodeSettingsView.PromptLogoInfo as VerticalStackLayout;
        var addressInfo = isExisting ? BarcodeSettingsView.ExistAddressInfo as VerticalStackLayout : BarcodeSettingsView.PromptAddressInfo as VerticalStackLayout;
        if (addressInfo == null || logoInfo == null)
            return;

        var resetInfo = addressInfo.Children.ToList();
        foreach (var info in resetInfo)
        {
            // Labels are blanked, and only black BoxViews are collapsed to a 1×1 rectangle at the
            // origin. Other children keep their content and bounds.
            if (info is Label label)
            {
                label.Text = "";
            }
            if (info is BoxView bv && bv.Color == Colors.Black)
            {
                AbsoluteLayout.SetLayoutBounds(bv, new Rect(0, 0, 1, 1));
            }
        }
        // The logo stack's first child is treated as the ZIP line and blanked when it is a Label.
        var resetZip = logoInfo?.Children[0] as Label;
        if (resetZip != null)
        {
            resetZip.Text = "";
        }

        // Update PostalAddress OUTSIDE the control's update loop to prevent cancellation
        Task.Delay(100).ContinueWith(_ =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Runs 100 ms later on the main thread. The barcode is regenerated from its
                // content, or from "0" when it has none.
                viewModel.BarcodeExternalAddress = "";
                // Use capture-resume-reapply: barcode ImageSource will preserve it before regenerating,
                // then re-apply it after GenerateBarcodeAsync returns.
                await viewModel.UpdateBarcodeImageSourceAsync(barcodeObj, barcodeObj.Content ?? "0");
            });
        });
    }

    private async void OnImportAddressesClicked(object? sender, EventArgs e)
    {
        // Import works only while a barcode is selected, because the parsed addresses are stored
        // on that barcode.
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj)
            return;

        var cts = new CancellationTokenSource();
        try
        {
            // The filter allows .csv on Windows and csv on Mac Catalyst. A cancelled pick returns
            // null and nothing changes.
            var result = await Microsoft.Maui.Storage.FilePicker.PickAsync(new PickOptions
            {
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".csv" } },
                    { DevicePlatform.MacCatalyst, new[] { "csv" } }
                }),
                PickerTitle = "Select CSV or Excel file"
            }).WaitAsync(cts.Token);

            if (result != null)
            {
                using var stream = await result.OpenReadAsync();
                byte[] fileBytes;
                // The whole file is copied into memory before parsing.
                using (var ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    fileBytes = ms.ToArray();
                }
                var addresses = AddressDataProcessing.ParseCsv(fileBytes.ToStream());

                // Update AddressLookup collections on MainViewModel for the Label's single address (Multiple addresses are managed on AddressDataProcessingViewModel)
                barcodeObj.AddressData = addresses[0];
                // The first parsed address becomes the barcode's single address and the full list
                // is kept alongside it. If the result is empty, the exception from reading index 0
                // reaches the error alert below.
                barcodeObj.Addresses = addresses;
                barcodeObj.UpdateBarcodeAddress(barcodeObj);

                viewModel.AddressesLoaded = true;
                UpdateAddressListPicker(isExisting: false);

                await DisplayAlert("Success", $"Loaded {addresses.Count} addresses", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to process file: {ex.Message}", "OK");
        }
        finally
        {
            cts.Cancel();
        }
    }

    private void UpdateAddressListPicker(bool isExisting = false)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;

        // isExisting picks which view-model list feeds the picker. The new-address list selects
        // its first item, the existing list is set to index −2. Picker and caption are enabled for
        // the existing list or once addresses are loaded.
        var items = isExisting ? viewModel.ExistingAddressListPickerItems : viewModel.AddressListPickerItems;
        addressListPicker.ItemsSource = items;
        addressListPicker.SelectedIndex = isExisting ? -2 : 0;
        addressListPicker.IsEnabled = viewModel.AddressesLoaded || isExisting;
        lblSelectAddress.IsEnabled = viewModel.AddressesLoaded || isExisting;
    }

    /// <summary>
    /// Delete the selected label object via the ViewModel's DeleteLabelObjectCommand.
    /// The command fires DeleteLabelObjectAction which handles canvas removal, IMB cleanup,
    /// SVC counter adjustment, and panel subscription cleanup. SelectionChanged here is
    /// a UI-only side effect.
    /// </summary>
    private void DeleteLabelObject()
    {
        // Nothing happens without a selection. The object is captured before the command runs
        // because the selection is cleared afterwards.
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject == null)
            return;

        var selObj = viewModel.SelectedLabelObject;

        // Execute the deletion command (data + model state)
        viewModel.DeleteLabelObjectCommand.Execute(selObj);

        // UI-only: clear selection and panel state
        viewModel.SelectedLabelObject = null;
        // All panels are hidden, "None" collapses the panel column, the Edit menu stays open and
        // the label is flagged as modified.
        HideAllPropertyPanels();

        viewModel.SelectedScreen = "None";
        viewModel.ActiveMenu = "Edit";
        viewModel.LabelModified = true;
    }

    private void SetAddressBarcodePosition(bool above)
    {
        // Applies only to a selected address object and skips an unchanged value. The setting is
        // applied, its buttons are highlighted and state is recorded.
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not AddressLabelObject addressObj)
            return;

        // Ignore if already selected
        if (addressObj.BarcodeAbove == above)
            return;

        // Update the barcode position
        addressObj.BarcodeAbove = above;
        addressObj.UpdateBarcodeVisibility();
        UpdateAddressBarcodePositionButtons(above);

        // Update the associated barcodeObj if needed
        var barcodeObj = viewModel.LabelObjects.FirstOrDefault(o => o.Container?.ZIndex == 2) as BarcodeLabelObject;
        if (barcodeObj != null)
        {
            barcodeObj.BarcodeAbove = above;
            barcodeObj.UpdateBarcodeVisibility();
        }

        viewModel.RecordState();
    }

    private void UpdateAddressBarcodePositionButtons(bool above)
    {
        // Highlights exactly one of the two position buttons.
        AddressBarcodeAboveButton.BorderWidth = above ? 2 : 0;
        AddressBarcodeAboveButton.BorderColor = above ? Colors.Blue : Colors.Transparent;
        AddressBarcodeAboveButton.BackgroundColor = above ? Colors.LightBlue : Colors.Transparent;

        AddressBarcodeBelowButton.BorderWidth = above ? 0 : 2;
        AddressBarcodeBelowButton.BorderColor = above ? Colors.Transparent : Colors.Blue;
        AddressBarcodeBelowButton.BackgroundColor = above ? Colors.Transparent : Colors.LightBlue;
    }

    private void UpdateAddressStyleButton(Button button, bool isActive)
    {
        // Same styling as UpdateTextStyleButton, for the address panel's buttons.
        button.BorderWidth = isActive ? 2 : 0;
        button.BorderColor = isActive ? Colors.DarkBlue : Colors.Transparent;
        button.BackgroundColor = isActive ? Colors.LightBlue : Colors.Transparent;
    }

    private void SetAddressAlignment(TextAlignmentOption alignment)
    {
        // Same alignment pattern as SetTextAlignment, but for a selected address object and
        // redrawn with UpdateTextVisuals.
        if (BindingContext is not MainViewModel viewModel)
            return;

        if (viewModel.SelectedLabelObject is not AddressLabelObject addressObj)
            return;

        // Ignore if already selected
        if (addressObj.TextAlignmentOption == alignment)
            return;

        // Update handler
        addressObj.TextAlignmentOption = alignment;

        addressObj.UpdateTextVisuals();
        UpdateAddressAlignmentButtons(alignment);
        viewModel.RecordState();
    }

    private void UpdateAddressAlignmentButtons(TextAlignmentOption alignment)
    {
        AddressAlignLeftButton.BorderWidth = 0;
        AddressAlignLeftButton.BorderColor = Colors.Transparent;
        AddressAlignLeftButton.BackgroundColor = Colors.Transparent;

        AddressAlignCenterButton.BorderWidth = 0;
        AddressAlignCenterButton.BorderColor = Colors.Transparent;
        AddressAlignCenterButton.BackgroundColor = Colors.Transparent;

        AddressAlignRightButton.BorderWidth = 0;
        AddressAlignRightButton.BorderColor = Colors.Transparent;
        AddressAlignRightButton.BackgroundColor = Colors.Transparent;

        switch (alignment)
        {
            case TextAlignmentOption.Left:
                AddressAlignLeftButton.BorderWidth = 2;
                AddressAlignLeftButton.BorderColor = Colors.Blue;
                AddressAlignLeftButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Center:
                AddressAlignCenterButton.BorderWidth = 2;
                AddressAlignCenterButton.BorderColor = Colors.Blue;
                AddressAlignCenterButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Right:
                AddressAlignRightButton.BorderWidth = 2;
                AddressAlignRightButton.BorderColor = Colors.Blue;
                AddressAlignRightButton.BackgroundColor = Colors.LightBlue;
                break;
        }
    }

    private void SetAddressRotation(double rotation)
    {
        // Same rotation pattern as SetTextRotation, including the modulo-360 check and the 1×1
        // bounds reset, but for a selected address object.
        if (BindingContext is not MainViewModel viewModel)
            return;

        // Only apply to AddressLabelObject
        if (viewModel.SelectedLabelObject is not AddressLabelObject addressObj)
            return;

        // Ignore if already selected
        if (addressObj.Rotation % 360 == rotation)
            return;

        // Update the rotation
        addressObj.Rotation = rotation;

        // Reset layout to re-evaluate bounds
        AbsoluteLayout.SetLayoutBounds(addressObj.Container, new Rect(0, 0, 1, 1));
        addressObj.UpdateTextVisuals();
        foreach(var child in addressObj.Container?.Children)
        {
            // For each non-empty child stack, its label texts are joined with single spaces. The
            // joined text is split with PadLeftZeroToImbBarcodeId, and part 3 is written to the
            // debug output only; no object is changed.
            if (child is VerticalStackLayout vs && vs.Children.Count > 0)
            {
                string sv = "";
                foreach(var v in  vs.Children)
                {
                    if (v is Label label)
                    {
                        if (string.IsNullOrEmpty(sv))
                        {
                            sv = label.Text;
                        } 
                        else
                        {
                            sv = $"{sv} {label.Text}";
                        }
                    } 
                }
                sv = IMBLogic.PadLeftZeroToImbBarcodeId(sv, addEmptyIDAnyway: true)[3];
                Debug.WriteLine($"AddressLabelObject: {sv}");
            }
        }

        UpdateAddressRotationButtons(rotation);
        viewModel.RecordState();
    }

    private void UpdateAddressRotationButtons(double rotation)
    {
        // Reset all buttons to default state
        AddressRotation0Button.BorderWidth = 0;
        AddressRotation0Button.BorderColor = Colors.Transparent;
        AddressRotation0Button.BackgroundColor = Colors.Transparent;

        AddressRotation90Button.BorderWidth = 0;
        AddressRotation90Button.BorderColor = Colors.Transparent;
        AddressRotation90Button.BackgroundColor = Colors.Transparent;

        AddressRotation180Button.BorderWidth = 0;
        AddressRotation180Button.BorderColor = Colors.Transparent;
        AddressRotation180Button.BackgroundColor = Colors.Transparent;

        AddressRotation270Button.BorderWidth = 0;
        AddressRotation270Button.BorderColor = Colors.Transparent;
        AddressRotation270Button.BackgroundColor = Colors.Transparent;

        // Highlight the active button based on rotation
        switch (rotation % 360)
        {
            case 0:
                AddressRotation0Button.BorderWidth = 2;
                AddressRotation0Button.BorderColor = Colors.Blue;
                AddressRotation0Button.BackgroundColor = Colors.LightBlue;
                break;
            case 90:
                AddressRotation90Button.BorderWidth = 2;
                AddressRotation90Button.BorderColor = Colors.Blue;
                AddressRotation90Button.BackgroundColor = Colors.LightBlue;
                break;
            case 180:
                AddressRotation180Button.BorderWidth = 2;
                AddressRotation180Button.BorderColor = Colors.Blue;
                AddressRotation180Button.BackgroundColor = Colors.LightBlue;
                break;
            case 270:
                AddressRotation270Button.BorderWidth = 2;
                AddressRotation270Button.BorderColor = Colors.Blue;
                AddressRotation270Button.BackgroundColor = Colors.LightBlue;
                break;
        }
    }

    // Update counter preview from current CounterLabelObject properties
    private void UpdateCounterPreview(CounterLabelObject counterObj)
    {
        // Refreshes a counter's preview in place. Child 0 is the bar line and child 1 the text
        // line, and each is updated only if it exists and is a Label.
        if (counterObj?.Container == null)
            return;

        var counterStack = counterObj.Container as VerticalStackLayout;
        if (counterStack == null)
            return;

        // Update bar (index 0)
        var bar = counterStack.Children.Count > 0 ? counterStack.Children[0] as Label : null;

        if (bar != null)
        {
            // A numeric format gives that many zeros: "5" gives "00000". "3+" gives the minimum
            // length, "000". "0+" fails the ≥ 1 check and falls back to the counter's text. A null
            // format becomes "0", which gives an empty bar.
            var format = counterObj.Format ?? "0";
            if (int.TryParse(format, out int length))
            {
                bar.Text = new string('0', length);
            }
            else if (format.EndsWith("+") && int.TryParse(format.AsSpan(0, format.Length - 1), out int minLength) && minLength >= 1)
            {
                bar.Text = new string('0', minLength);
            }
            else
            {
                bar.Text = counterObj.Text;
            }
        }

        // Update label (index 1)
        var label = counterStack.Children.Count > 1 ? counterStack.Children[1] as Label : null;
        if (label != null)
        {
            label.Text = counterObj.Text;
        }
    }

    private void SetCounterAlignment(TextAlignmentOption alignment)
    {
        // Same alignment pattern, for a selected counter, redrawn with UpdateTextFormatting.
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not CounterLabelObject counterObj)
            return;

        if (counterObj.TextAlignmentOption == alignment)
            return;

        counterObj.TextAlignmentOption = alignment;
        counterObj.UpdateTextFormatting();
        UpdateCounterAlignmentButtons(alignment);
        viewModel.RecordState();
    }

    private void UpdateCounterAlignmentButtons(TextAlignmentOption alignment)
    {
        // Counter copy of the alignment highlight: clear all three buttons, then mark the active
        // one.
        CounterAlignLeftButton.BorderWidth = 0;
        CounterAlignLeftButton.BorderColor = Colors.Transparent;
        CounterAlignLeftButton.BackgroundColor = Colors.Transparent;

        CounterAlignCenterButton.BorderWidth = 0;
        CounterAlignCenterButton.BorderColor = Colors.Transparent;
        CounterAlignCenterButton.BackgroundColor = Colors.Transparent;

        CounterAlignRightButton.BorderWidth = 0;
        CounterAlignRightButton.BorderColor = Colors.Transparent;
        CounterAlignRightButton.BackgroundColor = Colors.Transparent;

        switch (alignment)
        {
            case TextAlignmentOption.Left:
                CounterAlignLeftButton.BorderWidth = 2;
                CounterAlignLeftButton.BorderColor = Colors.Blue;
                CounterAlignLeftButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Center:
                CounterAlignCenterButton.BorderWidth = 2;
                CounterAlignCenterButton.BorderColor = Colors.Blue;
                CounterAlignCenterButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Right:
                CounterAlignRightButton.BorderWidth = 2;
                CounterAlignRightButton.BorderColor = Colors.Blue;
                CounterAlignRightButton.BackgroundColor = Colors.LightBlue;
                break;
        }
    }

    private void SetDateTimeAlignment(TextAlignmentOption alignment)
    {
        // Same alignment pattern, for a selected date/time object.
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not DateTimeLabelObject dateTimeObj)
            return;

        if (dateTimeObj.TextAlignmentOption == alignment)
            return;

        dateTimeObj.TextAlignmentOption = alignment;
        dateTimeObj.UpdateTextFormatting();
        UpdateDateTimeAlignmentButtons(alignment);
        viewModel.RecordState();
    }

    private void UpdateDateTimeAlignmentButtons(TextAlignmentOption alignment)
    {
        // Date/time copy of the alignment highlight.
        DateTimeAlignLeftButton.BorderWidth = 0;
        DateTimeAlignLeftButton.BorderColor = Colors.Transparent;
        DateTimeAlignLeftButton.BackgroundColor = Colors.Transparent;

        DateTimeAlignCenterButton.BorderWidth = 0;
        DateTimeAlignCenterButton.BorderColor = Colors.Transparent;
        DateTimeAlignCenterButton.BackgroundColor = Colors.Transparent;

        DateTimeAlignRightButton.BorderWidth = 0;
        DateTimeAlignRightButton.BorderColor = Colors.Transparent;
        DateTimeAlignRightButton.BackgroundColor = Colors.Transparent;

        switch (alignment)
        {
            case TextAlignmentOption.Left:
                DateTimeAlignLeftButton.BorderWidth = 2;
                DateTimeAlignLeftButton.BorderColor = Colors.Blue;
                DateTimeAlignLeftButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Center:
                DateTimeAlignCenterButton.BorderWidth = 2;
                DateTimeAlignCenterButton.BorderColor = Colors.Blue;
                DateTimeAlignCenterButton.BackgroundColor = Colors.LightBlue;
                break;
            case TextAlignmentOption.Right:
                DateTimeAlignRightButton.BorderWidth = 2;
                DateTimeAlignRightButton.BorderColor = Colors.Blue;
                DateTimeAlignRightButton.BackgroundColor = Colors.LightBlue;
                break;
        }
    }

    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;
        try
        {
            // The open menu is closed before navigating. A navigation failure is shown in an alert
            // instead of being thrown.
            viewModel.ActiveMenu = "";
            await Shell.Current.GoToAsync(nameof(SettingsPage));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to navigate to Settings: {ex.Message}", "OK");
        }
    }

    public void UpdateRulers()
    {
        if (BindingContext is not MainViewModel viewModel)
            return;

        // Zoom is read now, but the label size is read when the posted work runs, so a size set
        // between the two calls is still picked up.
        double zoom = viewModel.ZoomLevel / 100.0;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The rulers span the canvas (label size times zoom) in either display unit
            HorizontalRuler.WidthRequest = viewModel.LabelWidth * zoom;
            VerticalRuler.HeightRequest = viewModel.LabelHeight * zoom;
        });
    }

    private void SetupPropertyPanelHandlers()
    {
        // Banner controls
        btnReset.Clicked += (s, e) => RefreshCanvas();

        // Refresh address pickers when the barcode's address list changes
        var updateAddressPickers = () =>
        {
            // Refresh pickers after barcode Addresses list changes (uses MVVM FlushPickers)
            if (BindingContext is MainViewModel vm && vm.SelectedLabelObject is BarcodeLabelObject barcodeObj)
            {
                // Acts only while a barcode is selected. The view model's pickers are flushed for
                // the existing-address list, then the page's picker is rebound to it.
                vm.FlushPickers(barcodeObj, isExisting: true);
                // Immediate refresh - no timer needed
                UpdateAddressListPicker(isExisting: true);
            }
        };
        // BarcodeAddressesChanged is static, so each call to this method adds another subscription
        // that refreshes this page.
        MainViewModel.BarcodeAddressesChanged += updateAddressPickers;
    }

    private void SetAutoUpdate(bool autoUpdate)
    {

        if (BindingContext is not MainViewModel viewModel)
            return;

        // Set the current mode
        viewModel.AutoUpdateMode = autoUpdate;

        // Update button states
        UpdateAutoUpdateButtons(autoUpdate);

        viewModel.RecordState();
    }

    private void UpdateAutoUpdateButtons(bool autoUpdate)
    {

        // Update Auto Yes button
        AutoUpdateYesButton.BorderWidth = autoUpdate ? 2 : 0;
        AutoUpdateYesButton.BorderColor = autoUpdate ? Colors.DarkBlue : Colors.Transparent;
        AutoUpdateYesButton.BackgroundColor = autoUpdate ? Colors.LightBlue : Colors.Transparent;

        // Update Auto No button
        AutoUpdateNoButton.BorderWidth = autoUpdate ? 0 : 2;
        AutoUpdateNoButton.BorderColor = autoUpdate ? Colors.Transparent : Colors.DarkBlue;
        AutoUpdateNoButton.BackgroundColor = autoUpdate ? Colors.Transparent : Colors.LightBlue;
    }

    private void OnCanvasBackgroundTapped(object sender, TappedEventArgs e)
    {
        // While UndoRedoIsSelected is true, a background tap keeps the current selection.
        if (BindingContext is MainViewModel viewModel && !viewModel.UndoRedoIsSelected)
        {
            DeselectAllObjects();
        }
    }

    public void DeselectAllObjects()
    {
        if (BindingContext is MainViewModel viewModel)
        {
            // Clears the view model's selection, the selection visuals in the object container,
            // the snaplines and every property panel.
            viewModel.SelectedLabelObject = null;
            LabelObject.ClearSelections(ObjectsContainer);
            ClearSnaplines();
            HideAllPropertyPanels();
        }
    }

    private void DeselectAllObjectsWhileUndoRedo()
    {
        // During undo/redo only the panels are hidden; the selection and snaplines are left as
        // they are.
        HideAllPropertyPanels();
    }

    private void UpdatePrintCopiesEntryDisability(bool isEnable)
    {
        // The copies entry and the print button are enabled or disabled together.
        entryPrintCopies.IsEnabled = isEnable;
        btnPrint.IsEnabled = isEnable;
    }

    private void BtnPrintClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;

        // Copies fall back to 1 for unparsable or non-positive input: "abc" and "0" give 1, "3"
        // gives 3. The printer picker's index is passed as is, including −1 when nothing is
        // selected.
        viewModel.PrintCopies = int.TryParse(entryPrintCopies.Text, out int pCopies) && pCopies > 0 ? pCopies : 1;

        viewModel.PrintCommand.Execute(AvailablePrinterListPicker.SelectedIndex);
    }

    #region PanelPositionSize
    private void UpdatePositionSizePanel(LabelObject obj)
    {
        if (BindingContext is not MainViewModel viewModel)
            return;
        // Canvas pixels are divided by the zoom factor and multiplied by 25.4, then shown with
        // three decimals. For example, X 96 at zoom 200 gives 96 / 2 × 25.4 = "1219.200". A
        // missing container shows 0.
        viewModel.ObjectXEntry = ((obj.Container?.X ?? 0) / (viewModel.ZoomLevel / 100.0) * 25.4).ToString("F3");
        viewModel.ObjectYEntry = ((obj.Container?.Y ?? 0) / (viewModel.ZoomLevel / 100.0) * 25.4).ToString("F3");
        // For width and height a missing container turns the whole expression null, so "0.000" is
        // shown instead.
        viewModel.ObjectWidthEntry = (obj.Container?.Width / (viewModel.ZoomLevel / 100.0) * 25.4)?.ToString("F3") ?? "0.000";
        viewModel.ObjectHeightEntry = (obj.Container?.Height / (viewModel.ZoomLevel / 100.0) * 25.4)?.ToString("F3") ?? "0.000";
    }

    #endregion PanelPositionSize

    #region PanelBarcode
    private void ImbBarcodeIdEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        // Each IMB entry handler acts only while a barcode is selected and the new text is
        // non-empty.
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj ||
            string.IsNullOrEmpty(eventArgs.NewTextValue))
        {
            return;
        }

        // Real-time validation: only allow digits 0-9 and cap at 3 characters
        var filteredValue = IMBLogic.LimitImbBarcodeIDTextToFields(eventArgs.NewTextValue);
        if (filteredValue != eventArgs.NewTextValue)
        {
            // The handler is detached while the filtered text is written back, so that write does
            // not run the handler again. It is then reattached and the picker is rebound to the
            // existing-address list.
            ImbBarcodeIdEntry.TextChanged -= ImbBarcodeIdEntryChanged;
            ImbBarcodeIdEntry.Text = filteredValue;
            ImbBarcodeIdEntry.TextChanged += ImbBarcodeIdEntryChanged;
            UpdateAddressListPicker(isExisting: true);
        }
    }

    private void ImbServiceTypeEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj ||
            string.IsNullOrEmpty(eventArgs.NewTextValue))
        {
            return;
        }

        // Real-time validation: only allow from the list of selectable ImbBarcodeService options
        var filteredValue = IMBLogic.LimitImbServiceTypeTextToFields(eventArgs.NewTextValue);
        if (filteredValue != eventArgs.NewTextValue)
        {
            // Same write-back pattern for the service type field, filtered against its allowed
            // options.
            ImbServiceTypeEntry.TextChanged -= ImbServiceTypeEntryChanged;
            ImbServiceTypeEntry.Text = filteredValue;
            ImbServiceTypeEntry.TextChanged += ImbServiceTypeEntryChanged;
            UpdateAddressListPicker(isExisting: true);
        }
    }

    private void ImbMailerIdEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj ||
            string.IsNullOrEmpty(eventArgs.NewTextValue))
        {
            return;
        }

        // Real-time validation: only allow digits 0-9 and cap at 6 characters
        var filteredValue = IMBLogic.LimitImbMailerIdTextToFields(eventArgs.NewTextValue);
        if (filteredValue != eventArgs.NewTextValue)
        {
            // Same write-back pattern for the mailer id field.
            ImbMailerIdEntry.TextChanged -= ImbMailerIdEntryChanged;
            ImbMailerIdEntry.Text = filteredValue;
            ImbMailerIdEntry.TextChanged += ImbMailerIdEntryChanged;
            UpdateAddressListPicker(isExisting: true);
        }
    }

    private void ImbSerialNumberEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj ||
            string.IsNullOrEmpty(eventArgs.NewTextValue))
        {
            return;
        }

        // Real-time validation: only allow digits 0-9 and cap at 9 characters
        var filteredValue = IMBLogic.LimitImbSerialNumberTextToFields(eventArgs.NewTextValue);
        if (filteredValue != eventArgs.NewTextValue)
        {
            // Same write-back pattern for the serial number field.
            ImbSerialNumberEntry.TextChanged -= ImbSerialNumberEntryChanged;
            ImbSerialNumberEntry.Text = filteredValue;
            ImbSerialNumberEntry.TextChanged += ImbSerialNumberEntryChanged;
            UpdateAddressListPicker(isExisting: true);
        }
    }

    private void ImbBarcodeIdEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj)
        {
            return;
        }
        // Leaving the field raises a property change for the bound IMB value, so anything that
        // listens for it runs once the user has finished typing, not on every keystroke.
        viewModel.OnPropertyChanged(nameof(viewModel.ImbBarcodeId));
    }

    private void ImbServiceTypeEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj)
        {
            return;
        }
        viewModel.OnPropertyChanged(nameof(viewModel.ImbServiceType));
    }

    private void ImbMailerIdEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj)
        {
            return;
        }
        viewModel.OnPropertyChanged(nameof(viewModel.ImbMailerId));
    }

    private void ImbSerialNumberEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel || viewModel.SelectedLabelObject is not BarcodeLabelObject barcodeObj)
        {
            return;
        }
        viewModel.OnPropertyChanged(nameof(viewModel.ImbSerialNumber));
    }

    #endregion PanelBarcode
}
