/*
 * Code-behind for the label designer page. It binds the page to a MainViewModel, keeps the
 * property panels in step with the selected label object, and adds grid, margin-guide and snapline
 * views onto LabelCanvas. It also moves and resizes objects through pan gestures and starts
 * printing. Many editing handlers share one sequence: turn HistoryManager.IsCapturingState off,
 * mark the label dirty, capture the object's state, change the property, then turn capturing back
 * on, so the button restyling that follows is not recorded as an edit. Drag and resize math works
 * in zoomed screen pixels and divides by ZoomLevel to store object coordinates. Snaplines are kept
 * in both ViewModel.ActiveSnaplines and LabelCanvas.Children, so they must be removed from both.
 */
using System.Text.Json;
using System.Diagnostics;
using System.ComponentModel;
using JalveDexPlatform;
using JalveDex.Models;
using JalveDex.Services;
using BriveRen.Shared.Models;
using JalveDex.Services.Licensing;
using JalveDex.ViewModels;
using JalveDex.ShapePlugin;
using Microsoft.Maui.Controls.Shapes;
using CommunityToolkit.Maui.Views;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using IImage = Microsoft.Maui.Graphics.IImage;
using Polygon = Microsoft.Maui.Controls.Shapes.Polygon;
using Microsoft.Maui.Graphics;
using Rectangle = Rectangle;
using System.Runtime.CompilerServices;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Casts BindingContext on every access. It becomes usable only once the constructor has
    /// assigned the context, and it throws InvalidCastException if the context is later replaced by
    /// anything that is not a MainViewModel.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)BindingContext;
    private readonly IBarcodeGeneratorService _barcodeService;
    private readonly ILabelService _labelService;
    
    /// <summary>
    /// Checks if the app is in dark mode. Uses our unified theme detection.
    /// </summary>
    private static bool IsDarkMode => ThemeDetectionService.IsDarkMode;
    
    /// <summary>
    /// Order matters here. InitializeComponent must create the named controls before they are
    /// touched, and BindingContext must be assigned before any ViewModel access, because that
    /// property casts it. Canvas setup that needs the view model runs immediately. LoadContent and
    /// the empty-database check wait for the first Loaded event.
    /// </summary>
    public MainPage(MainViewModel viewModel, IBarcodeGeneratorService barcodeService, ILabelService labelService)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _barcodeService = barcodeService;
        _labelService = labelService;
    
        // Set up the LabelCanvas's binding context directly (may be early)
        if (LabelCanvas != null)
            LabelCanvas.BindingContext = viewModel;
    
        // By default, set Text properties panel visible and others hidden
        TextPropertiesPanel.IsVisible = true;
        // The text panel starts visible and the barcode and address panels start hidden. This
        // holds until a selection runs UpdatePropertyPanelVisibility.
        BarcodeSettingsView.IsVisible = false;
        AddressPropertiesPanel.IsVisible = false;
    
        // Load content when the page first appears (Shell will handle checking empty database)
        EventHandler? onFirstLoaded = null;
        // The handler is stored in a local so it can unsubscribe itself on its first run. Later
        // Loaded events therefore neither reload content nor repeat the empty-database check.
        Loaded += onFirstLoaded = (s, e) => {
            Loaded -= onFirstLoaded;
            LoadContent();
            
            // Check empty database on startup after UI is loaded
            if (BindingContext is MainViewModel mainVM)
            {
                // The empty-database check runs only after LoadContent has handed the printer
                // picker to the view model and attached the resize and ruler handlers.
                mainVM.CheckEmptyDatabaseAndShowConfirmation();
            }
        };
        
        // The view model receives the label canvas and the objects container here, so its own
        // drawing code can reach them. Available label sizes are loaded before the canvas is
        // registered, and the sizes stored in the database are loaded after it.
        ViewModel.LoadAvailableLabelSizes();
        ViewModel.SetLabelCanvas(LabelCanvas);
        ViewModel.LoadLabelSizesFromDatabase();
        ViewModel.BindCanvasOB(ObjectsContainer);
    
        // Subscribe to object property changed (for movement updates, etc.)
        foreach (var obj in ViewModel.LabelObjects)
        {
            // Only objects already in LabelObjects at construction get this subscription. Any
            // property change on one of them, including X and Y updates during a drag, marks the
            // label dirty. Objects added to the collection later are not reached by this loop.
            obj.PropertyChanged += (s, e) => {
                ViewModel.MarkLabelDirty();
            };
        }
    
        // Attach dimension change handler
        ViewModel.DimensionsChangedAction = UpdateRulers;
    
        // Watch for view model property changes
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Starts false. BtnPrintClicked sets it to true at the start of every print request.
        ViewModel.PrintLabelsCountBeforeStop = false;
        
        // Subscribe to printer availability changes
        viewModel.OnPrintersAvailabilityChangedAction = (bool msg) =>
        {
            // The view model reports printer availability as a bool. That one value enables or
            // disables both the copies entry and the Print button.
            UpdatePrintCopiesEntryDisability(msg);
        };
    }

    #region Page Content Loading
    /// <summary>
    /// Runs once, from the first Loaded event. OnPageSizeChanged is attached to the page's
    /// PropertyChanged, which fires for any page property, not only size. So once Width and Height
    /// are positive, every page property change redraws the label canvas. Exceptions in the first
    /// block are logged and swallowed, and the ruler handlers below are attached either way.
    /// </summary>
    private void LoadContent()
    {
        try
        {
            ViewModel.AvailablePrinterListPicker = AvailablePrinterListPicker;

            // Attach page size changed handler AFTER all other setup
            PropertyChanged += OnPageSizeChanged;

            // Debug output
            Debug.WriteLine($"MainPage.LoadContent - Label Dims: {ViewModel.LabelWidthMM}x{ViewModel.LabelHeightMM} {ViewModel.MeasurementUnit}");
            Debug.WriteLine($"MainPage.LoadContent - Zoom: {ViewModel.ZoomLevel}x, Canvas Dims: {LabelCanvas.WidthRequest}x{LabelCanvas.HeightRequest} px");
            Debug.WriteLine($"MainPage.LoadContent - Ruler Dims: {ViewModel.RulerWidth}x{ViewModel.RulerHeight} px");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"MainPage.LoadContent failed: {ex.Message}");
        }

        //Rulers
        VerticalRulerBorder.SizeChanged += (s, e) =>
        {
            // Ruler lengths come from the measured size of the ruler borders, not from the label
            // dimensions. RulerHeight and RulerWidth keep their earlier values until each border
            // raises its first SizeChanged.
            ViewModel.RulerHeight = VerticalRulerBorder.Height;
        };
        HorizontalRulerBorder.SizeChanged += (s, e) =>
        {
            ViewModel.RulerWidth = HorizontalRulerBorder.Width;
        };

    }
    #endregion

    #region Page Size Tracking, Appearing, Disappearing, and Changing
    /// <summary>
    /// MAUI reports Width and Height as -1 before the first layout pass, so the guard skips redraws
    /// until the page has a real size. Exceptions from DrawLabelCanvas are logged and swallowed, so
    /// a failed redraw during a layout change does not bring down the page.
    /// </summary>
    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        try
        {
            // If our width/height are negative or zero, nothing to do
            if (Width <= 0 || Height <= 0)
                return;

            // Re-center the label canvas or keep it at the same place
            DrawLabelCanvas();

            // Debug logging
            Debug.WriteLine($"Page resized: new width={Width}, height={Height}. Redrew label canvas.");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error in OnPageSizeChanged: {ex.Message}");
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // Check if this is first launch and show welcome flow
        if (BindingContext is MainViewModel viewModel)
        {
            Debug.WriteLine($"🔍 DEBUG MainPage.OnAppearing: ShowWelcomeFlowOnStartup={ViewModel.ShowWelcomeFlowOnStartup}");
            
            // Show welcome flow if it's first launch (but not if database dialog was shown)
            if (ViewModel.ShowWelcomeFlowOnStartup)
            {
                Debug.WriteLine($"🎉 First launch detected - showing welcome flow");
                // The flag is cleared before the flow starts, so coming back to the page later
                // does not show the welcome flow again. The returned task is discarded:
                // OnAppearing does not wait for the flow, and exceptions from it are not observed
                // here.
                ViewModel.ShowWelcomeFlowOnStartup = false;
                _ = ViewModel.ShowWelcomeFlowIfFirstLaunch();
            }
            else
            {
                Debug.WriteLine($"🔍 DEBUG MainPage.OnAppearing: Not showing welcome because ShowWelcomeFlowOnStartup={ViewModel.ShowWelcomeFlowOnStartup}");
            }
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    /// <summary>
    /// The label is marked dirty first, then the canvas is redrawn for the new size, and the rulers
    /// are refreshed after the canvas.
    /// </summary>
    private void OnLabelSizeChanged(object sender, EventArgs e)
    {
        ViewModel.MarkLabelDirty();
        DrawLabelCanvas();
        UpdateRulers();
    }

    /// <summary>
    /// Routes view model changes by property name. A new MeasurementUnit rebuilds dimensions,
    /// canvas and rulers. HasActiveMenu turning false clears the object highlight. A change to
    /// either ruler collection pushes both collections to both rulers, whichever one changed.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ViewModel.MeasurementUnit):
                OnUnitChanged();
                break;
            case nameof(ViewModel.HasActiveMenu):
                if (!ViewModel.HasActiveMenu) ViewModel.IsObjectHighlighted = false;
                break;
            case nameof(ViewModel.HorzCanvasRuler):
            case nameof(ViewModel.VertCanvasRuler):
                // The measured width is used only for logging. A value of zero or less, as before
                // layout, logs a warning, but UpdateRulers still runs.
                var detectedWidth = VerticalRuler.Width;
                Debug.WriteLine($"[MainPage] Vertical Ruler Width Detected: {detectedWidth}");

                if (detectedWidth <= 0)
                    Debug.WriteLine("[MainPage] Warning: Vertical Ruler width detected as 0.");
                
                UpdateRulers(); // Ensure simple rendering call
                break;
        }
    }

    /// <summary>
    /// UpdateLabelDimensions runs first, so the redraw and the ruler refresh that follow work with
    /// dimensions expressed in the new unit.
    /// </summary>
    private void OnUnitChanged()
    {
        ViewModel.UpdateLabelDimensions();
        ViewModel.MarkLabelDirty();
        DrawLabelCanvas();
        UpdateRulers();
    }
    #endregion

    #region ┌─ UI UTILITIES & HELPERS ──────────────────────────────────────────┐
    /// <summary>
    /// Hides all seven property panels. UpdatePropertyPanelVisibility performs the same resets
    /// itself before it shows the panel for the current selection.
    /// </summary>
    private void HideAllPropertyPanels()
    {
        TextPropertiesPanel.IsVisible = false;
        ImagePropertiesPanel.IsVisible = false;
        ShapePropertiesPanel.IsVisible = false;
        CounterPropertiesPanel.IsVisible = false;
        DateTimePropertiesPanel.IsVisible = false;
        BarcodeSettingsView.IsVisible = false;
        AddressPropertiesPanel.IsVisible = false;
    }

    /// <summary>
    /// Hides every panel, then shows the one matching ViewModel.SelectedObjectType and syncs its
    /// controls from the selected object. An address text object shows both the text panel and the
    /// address panel. The button-styling helpers called here switch history capture off while they
    /// restyle, so opening a panel is not recorded as an edit.
    /// </summary>
    private void UpdatePropertyPanelVisibility()
    {
        // Check if this is a barcode label
        bool isBarcodeLabel = ViewModel.IsBarcodeLabel;

        TextPropertiesPanel.IsVisible = false;
        ImagePropertiesPanel.IsVisible = false;
        ShapePropertiesPanel.IsVisible = false;
        CounterPropertiesPanel.IsVisible = false;
        DateTimePropertiesPanel.IsVisible = false;
        BarcodeSettingsView.IsVisible = false;
        AddressPropertiesPanel.IsVisible = false;

        switch (ViewModel.SelectedObjectType)
        {
            case LabelObjectType.Text:
                TextPropertiesPanel.IsVisible = true;
                if (ViewModel.SelectedLabelObject is TextLabelObject textObj)
                {
                    // Check if this is an address label
                    if (textObj.IsAddress)
                    {
                        // Address objects fill the address controls instead of the plain text
                        // controls. Font, size and line spacing are written into the pickers, and
                        // style, alignment, barcode position and rotation are written into their
                        // buttons.
                        AddressPropertiesPanel.IsVisible = true;
                        
                        // Update address style controls
                        if (AddressFontPicker != null && textObj.FontFamily != null)
                        {
                            AddressFontPicker.SelectedItem = textObj.FontFamily;
                        }
                        if (AddressFontSizePicker != null)
                        {
                            AddressFontSizePicker.SelectedItem = textObj.TextSize;
                        }
                        UpdateAddressStyleButton(AddressBoldButton, textObj.IsBold);
                        UpdateAddressStyleButton(AddressItalicButton, textObj.IsItalic);
                        UpdateAddressStyleButton(AddressUnderlineButton, textObj.IsUnderlined);
                        UpdateAddressAlignmentButtons(textObj.Alignment);
                        if (AddressLineSpacingPicker != null)
                        {
                            AddressLineSpacingPicker.SelectedItem = textObj.LineSpacing;
                        }
                        
                        // Update barcode stuff
                        if (IntelligentMailBarcodeSwitch != null)
                            IntelligentMailBarcodeSwitch.IsToggled = textObj.ShowBarcode;
                        
                        // The IMB values for this object are loaded into the view model each time
                        // the address panel opens. UpdateIMBControlsVisibility is called only when
                        // ShowBarcode is true.
                        ViewModel.LoadImbForLabelObject(textObj);
                        
                        // When IMB toggle turned on, update IMB fields
                        if (textObj.ShowBarcode)
                        {
                            UpdateIMBControlsVisibility(textObj.ShowBarcode);
                        }
                        
                        // Load address barcode position
                        UpdateAddressBarcodePositionButtons(textObj.BarcodePositionAbove);
                        
                        // Load address rotation
                        UpdateAddressRotationButtons(textObj.Rotation);
                    }
                    else
                    {
                        // Plain text objects sync the orientation, rotation, style and alignment
                        // buttons and the border switch. UpdateOrientationButtons and
                        // UpdateRotationButtons also write the passed value back to the object
                        // while capture is off.
                        UpdateOrientationButtons(textObj.IsVertical);
                        UpdateRotationButtons(textObj.Rotation);
                        UpdateTextStyleButton(BoldButton, textObj.IsBold);
                        UpdateTextStyleButton(ItalicButton, textObj.IsItalic);
                        UpdateTextStyleButton(UnderlineButton, textObj.IsUnderlined);
                        UpdateTextAlignmentButtons(textObj.Alignment);
                        
                        if (ShowTextBorderSwitch != null)
                            ShowTextBorderSwitch.IsToggled = textObj.ShowBorder;
                    }
                }
                else
                {
                    var boundTextObj = BindingContext as TextLabelObject ?? new TextLabelObject();
                    UpdateOrientationButtons(boundTextObj.IsVertical);
                    UpdateRotationButtons(boundTextObj.Rotation);
                    UpdateTextStyleButton(BoldButton, boundTextObj.IsBold);
                    UpdateTextStyleButton(ItalicButton, boundTextObj.IsItalic);
                    UpdateTextStyleButton(UnderlineButton, boundTextObj.IsUnderlined);
                    UpdateTextAlignmentButtons(boundTextObj.Alignment);
                        
                    if (ShowTextBorderSwitch != null)
                        ShowTextBorderSwitch.IsToggled = boundTextObj.ShowBorder;
                }
                break;
            case LabelObjectType.Image:
                ImagePropertiesPanel.IsVisible = true;
                break;
            case LabelObjectType.Barcode:
                BarcodeSettingsView.IsVisible = true;
                break;
            case LabelObjectType.Shape:
                ShapePropertiesPanel.IsVisible = true;
                if (ViewModel.SelectedLabelObject is ShapeLabelObject shapeObj)
                {
                    // Ensure the shape view has the correct binding context
                    if (ShapePropertiesPanel.BindingContext != shapeObj)
                    {
                        // The shape panel is rebound only when its context differs, so reselecting
                        // the same shape keeps the existing bindings.
                        ShapePropertiesPanel.BindingContext = shapeObj;
                    }

                    // Stroke Color - with null check
                    if (StrokeColorPreview != null)
                    {
                        // Without a color set on the shape, the previews show white for the stroke
                        // and transparent for the fill.
                        StrokeColorPreview.BackgroundColor = shapeObj.StrokeColor ?? Colors.White;
                    }

                    // Fill Color - with null check
                    if (FillColorPreview != null)
                    {
                        FillColorPreview.BackgroundColor = shapeObj.FillColor ?? Colors.Transparent;
                    }
                }
                break;
            case LabelObjectType.Counter:
                CounterPropertiesPanel.IsVisible = true;
                if (ViewModel.SelectedLabelObject is CounterLabelObject counterObj)
                {
                    UpdateCounterPreview(counterObj);
                    UpdateCounterAlignmentButtons(counterObj.Alignment);
                }
                break;
            case LabelObjectType.DateTime:
                DateTimePropertiesPanel.IsVisible = true;
                if (ViewModel.SelectedLabelObject is DateTimeLabelObject dateTimeObj)
                {
                    UpdateDateTimeAlignmentButtons(dateTimeObj.Alignment);
                    UpdateAutoUpdateButtons(dateTimeObj.AutoUpdate);
                }
                break;
            default:
                TextPropertiesPanel.IsVisible = false;
                ImagePropertiesPanel.IsVisible = false;
                ShapePropertiesPanel.IsVisible = false;
                CounterPropertiesPanel.IsVisible = false;
                DateTimePropertiesPanel.IsVisible = false;
                BarcodeSettingsView.IsVisible = false;
                AddressPropertiesPanel.IsVisible = false;
                break;
        }
    }

    /// <summary>
    /// Public entry point for a full refresh. DrawLabelCanvas runs first, then InvalidateSurface
    /// asks the Skia canvas to repaint. The null-conditional call lets this run when LabelCanvas is
    /// null.
    /// </summary>
    public void RefreshCanvas()
    {
        DrawLabelCanvas();
        LabelCanvas?.InvalidateSurface();
    }
    #endregion

    #region Label Size + Grid + Ruler
    /// <summary>
    /// Validates a decimal entry while the user types. An empty string is accepted without any
    /// action, so the field can be cleared in the middle of an edit. Text that TryParseSafeDecimal
    /// rejects for the current unit is replaced by oldValue. A negative parsed value is reverted as
    /// well. A valid non-negative value stays in the entry unchanged.
    /// </summary>
    private void DecimalEntryValidation(string newValue, string oldValue, Entry entry)
    {
        // Allow empty string temporarily (user is deleting)
        if (string.IsNullOrEmpty(newValue))
        {
            // Don't update ViewModel yet - wait until we have a valid value
            return;
        }

        var safeRes = MainViewModel.TryParseSafeDecimal(newValue, ViewModel.MeasurementUnit);
        
        // Parsing depends on ViewModel.MeasurementUnit. If parsing fails, the entry returns to the
        // previous text, and this method makes no other change.
        if (!safeRes.IsSuccessful)
        {
            entry.Text = oldValue; // Revert to previous value
            return;
        }

        var value = safeRes.Value;
        if (value < 0)
        {
            // Preserve state before reverting to prevent corruption
            var currentState = ViewModel.HistoryManager.IsCapturingState;
            // Setting entry.Text raises TextChanged, so history capture is switched off around the
            // revert. The previous flag is saved and restored in the finally block, so it comes
            // back even if a handler throws.
            ViewModel.HistoryManager.IsCapturingState = false;
            
            try
            {
                entry.Text = oldValue; // Revert to previous value
                
                // If old value is also negative or invalid, revert to 0
                if (!double.TryParse(oldValue, out var oldVal) || oldVal < 0)
                {
                    // If the old text is not a number either, or is negative, for example "-2",
                    // the entry falls back to "0". The parse here uses double.TryParse with the
                    // current culture, not the unit-aware parser above.
                    entry.Text = "0";
                }
            }
            finally
            {
                // Restore previous state
                ViewModel.HistoryManager.IsCapturingState = currentState;
            }
        }
    }

    /// <summary>
    /// Builds the grid as one AbsoluteLayout added on top of LabelCanvas. InputTransparent together
    /// with CascadeInputTransparent lets taps pass through the grid and its lines to the label
    /// objects underneath. The layer is clipped to the label's render size and takes its X and Y
    /// rotation from the view model. Errors are logged, not rethrown.
    /// </summary>
    private async void AddGridOverlay(LabelSize size, double zoom, double gridSizePixels)
    {
        try
        {
            // Convert label size to pixels
            int widthPx = (int)(Math.Floor(size.GetWidthInMM() * 3.7795275591 * zoom / ViewModel.ZoomBase));
            // Converts millimetres to pixels at 96 / 25.4 ≈ 3.7795 px per mm, scaled by zoom /
            // ZoomBase and floored. So ZoomBase acts as the 1:1 zoom level. Example: a 50 mm side
            // at zoom equal to ZoomBase gives 188.98, floored to 188 px.
            int heightPx = (int)(Math.Floor(size.GetHeightInMM() * 3.7795275591 * zoom / ViewModel.ZoomBase));

            // Grid size in pixels
            int gridPx = (int)gridSizePixels;

            // Calculate number of lines needed for full coverage
            int verticalLines = (int)Math.Ceiling(widthPx / (float)gridPx);
            // Line counts are rounded up so a partial last cell still gets its starting line.
            // Example: 188 px wide with a 20 px grid gives ceil(9.4) = 10 vertical lines, at x =
            // 0, 20, …, 180. The gridPx cast truncates any fraction of gridSizePixels.
            int horizontalLines = (int)Math.Ceiling(heightPx / (float)gridPx);

            // Grid color
            Color gridGrey = Color.FromArgb("#808080");

            // Grid layer that tracks state
            AbsoluteLayout gridLayer = new() 
            { 
                InputTransparent = true, 
                CascadeInputTransparent = true,
                RotationX = ViewModel.GridRotationX, 
                RotationY = ViewModel.GridRotationY, 
                Clip = new RectangleGeometry(
                    new Rect(
                        0, 
                        0, 
                        ViewModel.LabelRenderWidth, 
                        ViewModel.LabelRenderHeight
                    )
                ),
            };

            // A green outline the size of the render area, added first so the grid lines are
            // stacked above it in the layer.
            Rectangle rect = new Rectangle
            {
                WidthRequest = ViewModel.LabelRenderWidth,
                HeightRequest = ViewModel.LabelRenderHeight,
                BackgroundColor = Colors.Transparent,
                Fill = null,
                Stroke = Colors.Green,
                StrokeThickness = 2,
            };

            gridLayer.Children.Add(rect);

            // Draw vertical lines
            for (int i = 0; i < verticalLines; i++)
            {
                // Each vertical line spans the full pixel height from y = 0. Horizontal lines
                // below do the same across the pixel width. All lines use GridThickness and the
                // same grey brush color.
                float x = gridPx * i;

                // Create path
                Microsoft.Maui.Controls.Shapes.Path pathShape = new()
                {
                    Data = new LineGeometry(new Point(x, 0), new Point(x, heightPx)),
                    Fill = null,
                    Stroke = new SolidColorBrush(gridGrey),
                    StrokeThickness = ViewModel.GridThickness,
                };

                gridLayer.Children.Add(pathShape);
            }

            // Draw horizontal lines
            for (int i = 0; i < horizontalLines; i++)
            {
                float y = gridPx * i;
                
                // Create path
                Microsoft.Maui.Controls.Shapes.Path pathShape = new()
                {
                    Data = new LineGeometry(new Point(0, y), new Point(widthPx, y)),
                    Fill = null,
                    Stroke = new SolidColorBrush(gridGrey),
                    StrokeThickness = ViewModel.GridThickness,
                };

                gridLayer.Children.Add(pathShape);
            }

            // Add grid layer to the canvas
            LabelCanvas.Children.Add(gridLayer);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error drawing grid overlay: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds a dashed black rectangle that marks the printable area inside the label margins. Its
    /// outer size comes from LabelRenderWidth and LabelRenderHeight, not from the width and height
    /// computed from the label size. Those values only feed the debug output.
    /// </summary>
    private void AddMarginGuides(LabelSize size, double zoom)
    {
        // Convert label size to pixels using zoom
        int width = (int)Math.Floor(size.GetWidthInMM() * 3.7795275591 * zoom / ViewModel.ZoomBase);
        int height = (int)Math.Floor(size.GetHeightInMM() * 3.7795275591 * zoom / ViewModel.ZoomBase);
        
        // DEBUG: Log canvas sizes
        Debug.WriteLine($"Canvas Sizes: LabelCanvas={LabelCanvas.WidthRequest}x{LabelCanvas.HeightRequest}, ");

        int renderWidth = ViewModel.LabelRenderWidth;
        int renderHeight = ViewModel.LabelRenderHeight;

        // Calculate margin offsets in mm and convert to pixels
        double leftMarginMM = size.HasOverride ? size.MarginLeftOverrideMM : size.MarginLeftMM;
        // When the size has an override, all four override margins replace the stored margins
        // together. Sides are never mixed between the two sets.
        double rightMarginMM = size.HasOverride ? size.MarginRightOverrideMM : size.MarginRightMM;
        double topMarginMM = size.HasOverride ? size.MarginTopOverrideMM : size.MarginTopMM;
        double bottomMarginMM = size.HasOverride ? size.MarginBottomOverrideMM : size.MarginBottomMM;

        // Convert to pixels
        int leftMarginPx = (int)(leftMarginMM * 3.7795275591 * zoom / ViewModel.ZoomBase);
        // Margins are truncated by the int cast rather than floored explicitly; for positive
        // values the result is the same. Example: a 2.5 mm margin at 1:1 zoom gives 9.45,
        // truncated to 9 px.
        int topMarginPx = (int)(topMarginMM * 3.7795275591 * zoom / ViewModel.ZoomBase);
        int rightMarginPx = (int)(rightMarginMM * 3.7795275591 * zoom / ViewModel.ZoomBase);
        int bottomMarginPx = (int)(bottomMarginMM * 3.7795275591 * zoom / ViewModel.ZoomBase);

        // Create dotted black border with width calculated from margin size
        // Minimum border width for smaller margins to be visible
        float borderWidth = 0f;
        // The stroke width is half the larger of the left and top margins, raised to
        // MinimumBorderWidthMM. Example: left 3 mm and top 2 mm give max(1.5, minimum). If both
        // margins are 1 mm or less, the width stays 0.
        if (Math.Max(leftMarginMM, topMarginMM) > 1) // This will help us to ensure we allocate at least min amount of decimal space
        {
            borderWidth = Math.Max(
                (float)(Math.Max(leftMarginMM, topMarginMM) * 0.5), 
                ViewModel.MinimumBorderWidthMM
            );
        }

        // StrokeThickness is borderWidth converted with ToPixelsForUnit for the current unit, then
        // multiplied by ZoomLevel and by the 3.7795 px-per-mm factor. It uses ZoomLevel directly,
        // not zoom / ZoomBase.
        var marginGuide = new Rectangle
        {
            WidthRequest = renderWidth,
            HeightRequest = renderHeight,
            BackgroundColor = Colors.Transparent,
            Fill = null,
            Stroke = Colors.Black,
            StrokeThickness = borderWidth.ToPixelsForUnit(ViewModel.MeasurementUnit) * (float)ViewModel.ZoomLevel * 3.7795275591f,
            StrokeDashArray = [4, 4], // Dotted pattern
        };
        
        // Position from left and top margins
        AbsoluteLayout.SetLayoutBounds(marginGuide, new Rect(
            leftMarginPx,
            topMarginPx,
            Math.Max(0, renderWidth - leftMarginPx - rightMarginPx),
            Math.Max(0, renderHeight - topMarginPx - bottomMarginPx)
        ));
        
        // The layout bounds set above place the guide at the left and top margins and shrink it by
        // both opposite margins. Math.Max keeps the size at 0 rather than negative when the
        // margins add up to more than the render size.
        LabelCanvas.Children.Add(marginGuide);
    }

    /// <summary>
    /// Pulls a corner handle outward with negative margins on the two edges that meet at its
    /// corner. The offset is half the handle size minus ResizeLineTH. Example: handleSize 10 and
    /// ResizeLineTH 2 give 3, so TopLeft gets Margin(-3, -3, 0, 0). Position names other than the
    /// four corners leave the margin as it was.
    /// </summary>
    private void PositionResizeHandle(Border handle, string position, double containerWidth, double containerHeight, double handleSize)
    {
        if (handle == null) return;
        
        double handleOffset = handleSize / 2 - ViewModel.ResizeLineTH; // Center the handle on the corner
        double x = 0, y = 0;
        
        switch (position)
        {
            case "TopLeft":
                handle.Margin = new Thickness(-handleOffset, -handleOffset, 0, 0);
                break;
            case "TopRight":
                handle.Margin = new Thickness(0, -handleOffset, -handleOffset, 0);
                break;
            case "BottomLeft":
                handle.Margin = new Thickness(-handleOffset, 0, 0, -handleOffset);
                break;
            case "BottomRight":
                handle.Margin = new Thickness(0, 0, -handleOffset, -handleOffset);
                break;
        }
    }

    /// <summary>
    /// Finds resize handles by StyleId: any Border child whose StyleId starts with "ResizeHandle_".
    /// The handle size is fixed at 10 here, so handleOffset depends only on ResizeLineTH.
    /// </summary>
    private void UpdateResizeHandlePositions(AbsoluteLayout container, double width, double height)
    {
        if (container == null) return;
        
        double handleSize = 10; // Size of each resize handle
        
        foreach (var child in container.Children)
        {
            if (child is Border handle && handle.StyleId?.StartsWith("ResizeHandle_") == true)
            {
                // Stripping the prefix leaves the corner name. For example,
                // "ResizeHandle_BottomRight" becomes "BottomRight", which selects the matching
                // case in PositionResizeHandle.
                string position = handle.StyleId.Replace("ResizeHandle_", "");
                PositionResizeHandle(handle, position, width, height, handleSize);
            }
        }
    }

    /// <summary>
    /// Uses the same StyleId prefix as UpdateResizeHandlePositions. Other children of the
    /// container, such as the object's own content, keep their visibility.
    /// </summary>
    private void UpdateResizeHandlesVisibility(AbsoluteLayout container, bool visible)
    {
        if (container == null) return;
        
        foreach (var child in container.Children)
        {
            if (child is Border handle && handle.StyleId?.StartsWith("ResizeHandle_") == true)
            {
                handle.IsVisible = visible;
            }
        }
    }

    /// <summary>
    /// Each handle gets its own recognizer. The lambda captures obj and position at creation, so
    /// one shared handler can serve all four corners.
    /// </summary>
    private void AddResizeGesture(Border handle, LabelObject obj, string position)
    {
        var panGesture = new PanGestureRecognizer();

        panGesture.PanUpdated += (s, e) => OnResizeHandlePan(obj, position, e);
        handle.GestureRecognizers.Add(panGesture);
    }

    // The pan's total offset at its previous update: each update resizes by what it adds
    private Point _resizePanLastTotal;

    /// <summary>
    /// Resizes only ShapeLabelObject instances. Other types, and pan statuses other than Running,
    /// return without changes. Completed and Canceled need no step of their own, because each
    /// Running update has already applied its part. Deltas are measured in screen pixels and
    /// divided by zoom, so the shape's stored X, Y, Width and Height stay in unzoomed units.
    /// </summary>
    private void OnResizeHandlePan(LabelObject obj, string position, PanUpdatedEventArgs e)
    {
        if (e.StatusType == GestureStatus.Started) _resizePanLastTotal = Point.Zero;
        if (e.StatusType != GestureStatus.Running) return;
        
        // Only shapes have all of these property values needed for resizing
        if (obj is not ShapeLabelObject shape)
        {
            return;
        }
        
        double zoom = ViewModel.ZoomLevel;
        // TotalX and TotalY accumulate from the start of the pan, so each update subtracts the
        // total seen last time. Example: totals of 10 and then 14 at zoom 2 give deltas of 5 and
        // then 2, not 5 and then 7.
        double deltaX = (e.TotalX - _resizePanLastTotal.X) / zoom;
        double deltaY = (e.TotalY - _resizePanLastTotal.Y) / zoom;
        _resizePanLastTotal = new Point(e.TotalX, e.TotalY);
        
        switch (position)
        {
            // A top or left corner moves the origin by the delta and changes the size by the
            // opposite amount, so the far edges stay put. Right and bottom corners change only the
            // size.
            case "TopLeft":
                // X and Y are clamped at 0, and Width and Height at 5. After a clamp, the opposite
                // edge can drift. For example, with Width already at 5, a further leftward TopLeft
                // drag still moves X.
                shape.X = Math.Max(0, shape.X + deltaX);
                shape.Y = Math.Max(0, shape.Y + deltaY);
                shape.Width = Math.Max(5, shape.Width - deltaX);
                shape.Height = Math.Max(5, shape.Height - deltaY);
                break;
            case "TopRight":
                shape.Y = Math.Max(0, shape.Y + deltaY);
                shape.Width = Math.Max(5, shape.Width + deltaX);
                shape.Height = Math.Max(5, shape.Height - deltaY);
                break;
            case "BottomLeft":
                shape.X = Math.Max(0, shape.X + deltaX);
                shape.Width = Math.Max(5, shape.Width - deltaX);
                shape.Height = Math.Max(5, shape.Height + deltaY);
                break;
            case "BottomRight":
                shape.Width = Math.Max(5, shape.Width + deltaX);
                shape.Height = Math.Max(5, shape.Height + deltaY);
                break;
        }
        
        // Update the positioned container binding
        if (obj.ObjectContainer != null)
        {
            // The container is repositioned in zoomed pixels, which is the inverse of the division
            // above.
            AbsoluteLayout.SetLayoutBounds(obj.ObjectContainer,
                new Rect(shape.X * zoom, shape.Y * zoom, shape.Width * zoom, shape.Height * zoom));
        }
        
        // Sync the InlineEditor position and width
        if (ViewModel.CurrentInlineEditor != null && ReferenceEquals(ViewModel.CurrentInlineEditorObject, obj))
        {
            // Only shapes have all of these property values needed for resizing
            if (obj is ShapeLabelObject)
            {
                // An open inline editor for this shape copies the container's new bounds. If there
                // is no container, it uses the object's zoomed rectangle.
                AbsoluteLayout.SetLayoutBounds(ViewModel.CurrentInlineEditor, obj.ObjectContainer != null 
                    ? AbsoluteLayout.GetLayoutBounds(obj.ObjectContainer) 
                    : new Rect(obj.X * zoom, obj.Y * zoom, obj.Width * zoom, obj.Height * zoom));
            }
        }
    }
    #endregion

    #region Gestures, Snaplines, Selection
    /// <summary>
    /// A tap switches the view model to the object's properties first, then shows the matching
    /// panel. UpdatePropertyPanelVisibility reads the selection that SwitchToObjectProperties has
    /// just set.
    /// </summary>
    private void OnObjectTapped(LabelObject obj)
    {
        ViewModel.SwitchToObjectProperties(obj);
        UpdatePropertyPanelVisibility();
    }

    /// <summary>
    /// Drags a label object, and only in select mode. Started records the pan origin and the
    /// object's canvas position, captures undo state and raises ZIndex to 1000 so the object draws
    /// above overlapping ones. Running moves the container by the pan totals. Completed snaps to a
    /// guide when a snap flag is set, restores handles, clears snaplines, captures the post-move
    /// state and redraws.
    /// </summary>
    private void OnObjectPan(LabelObject obj, View container, PanUpdatedEventArgs e)
    {
        if (!ViewModel.IsInSelectMode)
            return;

        double zoom = ViewModel.ZoomLevel;
        Rect originalBounds;
        
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                // User can move object on canvask view by dragging an label object
                // so we set this so we can detect movement and capture drag drop state
                obj.IsMoving = false;
                // PanOffsetX and PanOffsetY hold the totals at Started, usually 0. Running
                // compares against them to tell a real move from a press without movement.
                ViewModel.PanOffsetX = e.TotalX;
                ViewModel.PanOffsetY = e.TotalY;
                ViewModel.InitialCanvasX = ViewModel.LabelCanvasX;
                ViewModel.InitialCanvasY = ViewModel.LabelCanvasY;

                if (obj.ShowBorder)
                {
                    // Resize handles are shown for bordered objects during the drag and hidden
                    // again at Completed.
                    UpdateResizeHandlesVisibility(container as AbsoluteLayout, true);
                }

                // Capture initial state for undo
                ViewModel.HistoryManager.CaptureObjectPropertyState(obj);
                
                // Set this so the label will apear on top of other overlappig labels
                obj.ZIndex = 1000;
                
                // Initial calculation of nearby biundaries
                UpdateSnaplines(obj, zoom);
                break;

            case GestureStatus.Running:
                // Mark the object as moving once it has actually moved
                if (!obj.IsMoving && (e.TotalX != ViewModel.PanOffsetX || e.TotalY != ViewModel.PanOffsetY))
                {
                    // If speed is too high, user may not recognize delayed boundaries popping up
                    // so Snaplines appear BEFORE the shape is actually dropped into position.
                    // For this to work, we need to add this check here aswell
                    UpdateSnaplines(obj, zoom);
                    // IsMoving is set only on the first Running update whose totals differ from
                    // the start totals. Snaplines are refreshed at that moment too, so guides
                    // appear before the object lands.
                    obj.IsMoving = true;
                }

                // Use screen coordinates to update absolute label positions
                double newX = ViewModel.InitialCanvasX + e.TotalX;
                // The new position is the start position plus the pan totals, in screen pixels.
                // Example: InitialCanvasX 40 and TotalX 12 at zoom 2 give newX 52, stored below as
                // obj.X = 26.
                double newY = ViewModel.InitialCanvasY + e.TotalY;
                
                // Store absolute label position on screen
                ViewModel.LabelCanvasX = newX;
                ViewModel.LabelCanvasY = newY;

                // Update label's own coordinates
                obj.X = newX / zoom;
                obj.Y = newY / zoom;

                // Create snaplines when reaching certain distance from the center x and y axis and from other label objects
                UpdateSnaplines(obj, zoom);
                
                // Update position
                AbsoluteLayout.SetLayoutBounds(container, 
                    new Rect(newX, newY, obj.Width * zoom, obj.Height * zoom));
                
                // Sync the InlineEditor position
                if (ViewModel.CurrentInlineEditor != null && ReferenceEquals(ViewModel.CurrentInlineEditorObject, obj))
                {
                    // An open inline editor for the dragged object moves with it and keeps the
                    // zoomed size of the object.
                    AbsoluteLayout.SetLayoutBounds(ViewModel.CurrentInlineEditor,
                        new Rect(newX, newY, obj.Width * zoom, obj.Height * zoom));
                }
                
                // Redraw snaplines
                LabelCanvas.InvalidateSurface();
                // The snaplines are MAUI Line children, but the Skia surface is also asked to
                // repaint on each move.
                break;

            case GestureStatus.Completed:
                // If any snap flag is set, the drop position comes from SnappedX and SnappedY,
                // which the view model computes, instead of the last pan position. Both axes are
                // replaced even if only one is snapping.
                if (ViewModel.SnapToCenterX || ViewModel.SnapToCenterY || ViewModel.IsNearOtherObjectsX || ViewModel.IsNearOtherObjectsY)
                {
                    ViewModel.LabelCanvasX = ViewModel.SnappedX;
                    ViewModel.LabelCanvasY = ViewModel.SnappedY;

                    // Update label's own coordinates
                    obj.X = ViewModel.SnappedX / zoom;
                    // Snapped values are in screen pixels like the pan positions, so they are
                    // divided by zoom before being stored on the object.
                    obj.Y = ViewModel.SnappedY / zoom;

                    // Update position
                    AbsoluteLayout.SetLayoutBounds(container,
                        new Rect(ViewModel.SnappedX, ViewModel.SnappedY, obj.Width * zoom, obj.Height * zoom));
                    
                    // Sync the InlineEditor position
                    if (ViewModel.CurrentInlineEditor != null && ReferenceEquals(ViewModel.CurrentInlineEditorObject, obj))
                    {
                        AbsoluteLayout.SetLayoutBounds(ViewModel.CurrentInlineEditor,
                            new Rect(ViewModel.SnappedX, ViewModel.SnappedY, obj.Width * zoom, obj.Height * zoom));
                    }
                }
                else
                {
                    // Create snaplines when reaching certain distance from the center x and y axis and from other label objects
                    UpdateSnaplines(obj, zoom);
                }

                // Update resize handles after container binds are updated (shape only)
                if (obj.ShowBorder)
                {
                    // For bordered objects, the first Rectangle child of the container gets its
                    // stroke updated for the selection state. The handles are then repositioned
                    // for the final zoomed size and hidden.
                    Debug.WriteLine($"TTTT LABEL HANDLE POSOTION UPDATED");
                    // Update rectangle stroke position
                    bool isObjectSelected = ViewModel.SelectedLabelObject == obj;

                    // Access the visual shape from the container
                    var visualShape = (container as Layout)?.Children.FirstOrDefault(c => c is Rectangle);
                
                    if (visualShape != null && visualShape is Rectangle)
                    {
                        UpdateRectangleStroke(visualShape as Rectangle, obj, isObjectSelected);
                    }

                    UpdateResizeHandlePositions(container as AbsoluteLayout, obj.Width * zoom, obj.Height * zoom);
                
                    UpdateResizeHandlesVisibility(container as AbsoluteLayout, false);
                }
                
                // Remove snaplines
                ClearSnaplines();
                
                // Reset so we can track new movements
                ViewModel.PanOffsetX = 0;
                // Resetting the pan offsets lets the next Started begin from a clean comparison.
                ViewModel.PanOffsetY = 0;
                
                // Update respective ListView after movement is complete
                ViewModel.HistoryManager.CaptureObjectPropertyState(obj); // Capture object's render and undo state
                // Undo state is captured both at Started and here, so the history holds the
                // position before and after the move.
                ViewModel.MarkLabelDirty();
                DrawLabelCanvas(); // Redraw the label
                LabelCanvas.InvalidateSurface();
                break;
        }
    }

    /// <summary>
    /// Rebuilds all snaplines from scratch on each call: center guides in red when SnapToCenterX or
    /// SnapToCenterY is set, and guides in blue at every boundary in the view model's near-object
    /// lists. The snap flags and lists are read as they stand; this method does not compute them.
    /// </summary>
    private void UpdateSnaplines(LabelObject draggedObj, double zoom)
    {
        // Remove snaplines from the previous update
        ClearSnaplines();

        // Calculate snapping for labels
        if (ViewModel.SnapToCenterX)
        {
            // LabelRenderWidth and LabelRenderHeight are ints, so halving them is integer
            // division. Example: 189 gives 94.
            DrawVerticalSnapline(ViewModel.LabelRenderWidth / 2, ViewModel.LabelRenderWidth, zoom, Colors.Red);
        }
        if (ViewModel.SnapToCenterY)
        {
            DrawHorizontalSnapline(ViewModel.LabelRenderHeight / 2, ViewModel.LabelRenderHeight, zoom, Colors.Red);
        }

        // Calculate snapping for other label objects
        if (ViewModel.IsNearOtherObjectsX)
        {
            // Render stored X-axis snaplines
            foreach (var nearbyXObject in ViewModel.NearOtherObjectsXBoundaries)
            {
                // Vertical near-object lines span LabelRenderHeight, and horizontal ones below
                // span LabelRenderWidth, so each guide crosses the whole label.
                DrawVerticalSnapline(nearbyXObject, ViewModel.LabelRenderHeight, zoom, Colors.Blue);
            }
        }

        if (ViewModel.IsNearOtherObjectsY)
        {
            // Render stored Y-axis snaplines
            foreach (var nearbyYObject in ViewModel.NearOtherObjectsYBoundaries)
            {
                DrawHorizontalSnapline(nearbyYObject, ViewModel.LabelRenderWidth, zoom, Colors.Blue);
            }
        }
    }

    /// <summary>
    /// Positions and length are given in unzoomed units and multiplied by zoom here. The line is
    /// dashed 4-on, 4-off and input transparent, so it never takes taps meant for labels.
    /// </summary>
    private void DrawVerticalSnapline(double x, double canvasHeight, double zoom, Color color)
    {
        Line snapline = new Line
        {
            X1 = x * zoom,
            Y1 = 0,
            X2 = x * zoom,
            Y2 = canvasHeight * zoom,
            Stroke = color,
            StrokeThickness = ViewModel.SnaplineThickness,
            StrokeDashArray = [4, 4],
            InputTransparent = true // This makes the labels clickable and draggable AND the canvas redrawable
        };
        
        // Each line goes into ActiveSnaplines as well as the canvas. ClearSnaplines relies on that
        // list to remove exactly these views and leave grid and guides alone.
        ViewModel.ActiveSnaplines.Add(snapline);
        LabelCanvas.Children.Add(snapline);
    }

    private void DrawHorizontalSnapline(double y, double canvasWidth, double zoom, Color color)
    {
        Line snapline = new Line
        {
            X1 = 0,
            Y1 = y * zoom,
            X2 = canvasWidth * zoom,
            Y2 = y * zoom,
            Stroke = color,
            StrokeThickness = ViewModel.SnaplineThickness,
            StrokeDashArray = [4, 4],
            InputTransparent = true // This makes the labels clickable and draggable AND the canvas redrawable
        };

        ViewModel.ActiveSnaplines.Add(snapline);
        LabelCanvas.Children.Add(snapline);
    }

    /// <summary>
    /// Removes the tracked lines from the canvas and then empties the list. Without the Clear, the
    /// next call would try to remove views that are already gone.
    /// </summary>
    private void ClearSnaplines()
    {
        // Remove all active snaplines
        foreach (var child in ViewModel.ActiveSnaplines)
        {
            LabelCanvas.Children.Remove(child);
        }
        ViewModel.ActiveSnaplines.Clear();
    }
    #endregion

    #region Header Events
    // Main menu buttons
    private void OnFileMenuClicked(object sender, EventArgs e)
    {
    }

    private void OnEditMenuClicked(object sender, EventArgs e)
    {
    }

    private void OnInsertMenuClicked(object sender, EventArgs e)
    {
    }

    private void OnLayoutMenuClicked(object sender, EventArgs e)
    {
    }

    private void OnViewMenuClicked(object sender, EventArgs e)
    {
    }

    private void OnHelpMenuClicked(object sender, EventArgs e)
    {
    }

    // Main header buttons
    private async void OnAddLabelSizeClicked(object sender, EventArgs e)
    {
        // Event handlers must return void, so these wrappers are async void. An exception from the
        // awaited operation is not caught in these handlers.
        await AddCustomLabelSize();
    }

    private async void OnCopyLabelSizeClicked(object sender, EventArgs e)
    {
        await CopyLabelSize();
    }

    private async void OnDeleteLabelSizeClicked(object sender, EventArgs e)
    {
        await DeleteLabelSize();
    }

    private async void OnRenameLabelSizeClicked(object sender, EventArgs e)
    {
        await RenameLabelSize();
    }
    #endregion

    #region Text Properties

    /// <summary>
    /// Captures undo state before the rotation changes, then sets it and restyles the rotation
    /// buttons. Nothing happens unless the selection is a text object.
    /// </summary>
    private void SetTextRotation(double rotation)
    {
        // Push state to history before changing text rotation
        if (ViewModel.SelectedLabelObject is TextLabelObject)
        {
            ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
            ViewModel.SelectedLabelObject.RequestRedraw();

            switch (ViewModel.SelectedObjectType)
            {
                case LabelObjectType.Text:
                    TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;
                    textObj.Rotation = rotation;
                    UpdateRotationButtons(rotation);
                    break;
            }
        }
    }

    /// <summary>
    /// Restyles the horizontal and vertical buttons with history capture off. Once the method
    /// finishes, the selected text object's IsVertical equals isVertical.
    /// </summary>
    private void UpdateOrientationButtons(bool isVertical)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject)
        {
            TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;
            textObj.IsVertical = false;
            ViewModel.HistoryManager.IsCapturingState = false;

            btnOrientationHorizontal.BackgroundColor = !isVertical
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            btnOrientationHorizontal.TextColor = !isVertical
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            btnOrientationVertical.TextColor = isVertical
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;
            
            btnOrientationVertical.BackgroundColor = isVertical
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;
                
            textObj.IsVertical = isVertical;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Writes the rotation to the object, then highlights only the button that matches exactly. Any
    /// other angle, such as 45, leaves all four inactive. Unlike most helpers here, the write to
    /// Rotation happens before capture is switched off.
    /// </summary>
    private void UpdateRotationButtons(double rotation)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj)
        {

            textObj.Rotation = rotation;
            ViewModel.HistoryManager.IsCapturingState = false;

            Rotation0Button.TextColor = rotation == 0 
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            Rotation0Button.BackgroundColor = rotation == 0
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            Rotation90Button.TextColor = rotation == 90
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            Rotation90Button.BackgroundColor = rotation == 90
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            Rotation180Button.TextColor = rotation == 180
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            Rotation180Button.BackgroundColor = rotation == 180
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            Rotation270Button.TextColor = rotation == 270
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            Rotation270Button.BackgroundColor = rotation == 270
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Shared by the bold, italic and underline buttons. It only recolors the button and runs only
    /// while a text object is selected.
    /// </summary>
    private void UpdateTextStyleButton(Button button, bool isActive)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject)
        {
            ViewModel.HistoryManager.IsCapturingState = false;

            button.TextColor = isActive
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            button.BackgroundColor = isActive
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Marks the label dirty and captures undo state before the alignment changes. Capture then
    /// stays off while the alignment buttons are restyled.
    /// </summary>
    private void SetTextAlignment(TextAlignmentOption alignment)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject)
        {
            TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;

            // Push state to history before changing text alignment
            ViewModel.MarkLabelDirty();
            ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);

            textObj.Alignment = alignment;
            ViewModel.HistoryManager.IsCapturingState = false;

            switch (alignment)
            {
                case TextAlignmentOption.Left:
                    textObj.Alignment = TextAlignmentOption.Left;
                    break;

                case TextAlignmentOption.Center:
                    textObj.Alignment = TextAlignmentOption.Center;
                    break;

                case TextAlignmentOption.Right:
                    textObj.Alignment = TextAlignmentOption.Right;
                    break;
            }

            UpdateTextAlignmentButtons(alignment);
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }
    
    /// <summary>
    /// Highlights one of the three alignment buttons. A value other than Left, Center or Right
    /// leaves all three inactive.
    /// </summary>
    private void UpdateTextAlignmentButtons(TextAlignmentOption alignment)
    {
        // Update both selected object AND PropertyEditingObject
        if (ViewModel.SelectedLabelObject is TextLabelObject)
        {
            ViewModel.HistoryManager.IsCapturingState = false;

            AlignLeftButton.TextColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AlignLeftButton.BackgroundColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AlignCenterButton.TextColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AlignCenterButton.BackgroundColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AlignRightButton.TextColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AlignRightButton.BackgroundColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Undo state is captured once when the picker opens, before any color is chosen. If the user
    /// closes the popup without picking, that capture remains.
    /// </summary>
    private async void OnTextColorTapped(object sender, TappedEventArgs e)
    {
        if (ViewModel.SelectedLabelObject == null) return;

        // Push state to history before text color
        ViewModel.MarkLabelDirty();
        ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
        
        try
        {
            // The callback runs when a color is picked. It sets the text color, captures the new
            // state and updates the preview swatch, with capture turned off for that span.
            await MopupService.Instance.PushAsync(new ColorPickerPopup(selectedColor =>
            {
                ViewModel.HistoryManager.IsCapturingState = false;

                TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;
                textObj.TextColor = selectedColor;

                ViewModel.HistoryManager.CaptureObjectPropertyState(textObj);

                // Update preview
                TextColorPreview.BackgroundColor = selectedColor;
                ViewModel.HistoryManager.IsCapturingState = true;

                // The popup is closed from inside its own callback after the color has been
                // applied.
                MopupService.Instance.PopAsync();
            }));
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error showing text color picker: {ex.Message}");
        }
    }

    /// <summary>
    /// Same sequence as OnTextColorTapped, applied to the text object's BackgroundColor and the
    /// background preview swatch.
    /// </summary>
    private async void OnTextBackgroundTapped(object sender, TappedEventArgs e)
    {
        if (ViewModel.SelectedLabelObject == null) 
            return;

        // Push state to history before changing text background
        ViewModel.MarkLabelDirty();
        ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
        
        try
        {
            await MopupService.Instance.PushAsync(new ColorPickerPopup(selectedColor =>
            {
                ViewModel.HistoryManager.IsCapturingState = false;

                TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;
                textObj.BackgroundColor = selectedColor;

                ViewModel.HistoryManager.CaptureObjectPropertyState(textObj);

                // Update preview
                TextBackgroundPreview.BackgroundColor = selectedColor;
                ViewModel.HistoryManager.IsCapturingState = true;

                MopupService.Instance.PopAsync();
            }));
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error showing text background picker: {ex.Message}");
        }
    }
    #endregion

    #region Contacts
    /// <summary>
    /// Sets one field flag of CurrentAddressMapping from a picker choice. Flags are indexed from 1
    /// (FromAddress) to 14 (FillBarcode); any other index changes nothing. When isAdd is true,
    /// select-all or deselect-all mode is updated first, and the flag value below depends on it.
    /// </summary>
    private void MapSelectedAddressesToAddressData(int addressIndex, int pickerItemSelectedIndex, bool isAdd, bool deselectAll, bool selectAll)
    {
        if (ViewModel.HistoryManager == null || ViewModel.SelectedLabelObject == null) return;

        // Push state to history before changing address mapping data
        ViewModel.HistoryManager.IsCapturingState = false;
        ViewModel.MarkLabelDirty();
        ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
        
        // First thing is checking selection mode for the user and update selection if
        // some option was chosen, if user ._wants. to proceed with that
        if (isAdd)
        {
            // Select-all wins over deselect-all if both are passed. When isAdd is false, the modes
            // already in the view model are kept.
            if (selectAll)
            {
                ViewModel.IsSelectAll = true;
                ViewModel.IsDeselectAll = false;
            }
            else if (deselectAll)
            {
                ViewModel.IsSelectAll = false;
                ViewModel.IsDeselectAll = true;
            }
            else
            {
                ViewModel.IsSelectAll = false;
                ViewModel.IsDeselectAll = false;
            }
        }
        
        // A negative picker index always clears the flag. Otherwise the flag is set if the index
        // is above 0 and deselect-all is off, or if select-all is on. Examples: index 2 with no
        // mode gives true, index 0 gives false, and index 0 in select-all gives true.
        bool valueSet = (pickerItemSelectedIndex >= 0);
        bool calculatedValue = ((pickerItemSelectedIndex > 0 && !ViewModel.IsDeselectAll) || ViewModel.IsSelectAll);
        
        // FillBarcode is forced off whenever the address is not previewable, whatever addressIndex
        // is.
        if (!ViewModel.IsAddressPreviewable) ViewModel.CurrentAddressMapping.FillBarcode = false;

        switch (addressIndex)
        {
            case 1:
                ViewModel.CurrentAddressMapping.FromAddress = valueSet ? calculatedValue : false;
                break;
            case 2:
                ViewModel.CurrentAddressMapping.ToAddress = valueSet ? calculatedValue : false;
                break;
            case 3:
                ViewModel.CurrentAddressMapping.ReturnAddress = valueSet ? calculatedValue : false;
                break;
            case 4:
                ViewModel.CurrentAddressMapping.ContactName = valueSet ? calculatedValue : false;
                break;
            case 5:
                ViewModel.CurrentAddressMapping.Address1 = valueSet ? calculatedValue : false;
                break;
            case 6:
                ViewModel.CurrentAddressMapping.Address2 = valueSet ? calculatedValue : false;
                break;
            case 7:
                ViewModel.CurrentAddressMapping.Address3 = valueSet ? calculatedValue : false;
                break;
            case 8:
                ViewModel.CurrentAddressMapping.Address4 = valueSet ? calculatedValue : false;
                break;
            case 9:
                ViewModel.CurrentAddressMapping.Address5 = valueSet ? calculatedValue : false;
                break;
            case 10:
                ViewModel.CurrentAddressMapping.Address6 = valueSet ? calculatedValue : false;
                break;
            case 11:
                ViewModel.CurrentAddressMapping.City = valueSet ? calculatedValue : false;
                break;
            case 12:
                ViewModel.CurrentAddressMapping.State = valueSet ? calculatedValue : false;
                break;
            case 13:
                ViewModel.CurrentAddressMapping.PostalCode = valueSet ? calculatedValue : false;
                break;
            case 14:
                // FillBarcode is the one flag that keeps its current value for a negative index
                // instead of being cleared. It also stays off when the address is not previewable.
                ViewModel.CurrentAddressMapping.FillBarcode = ViewModel.IsAddressPreviewable ? (valueSet ? calculatedValue : ViewModel.CurrentAddressMapping.FillBarcode) : false;
                break;
            default:
                break;
        }
        
        // Capture is turned back on only at the end. If the method returns early, it has not
        // turned capture off.
        ViewModel.HistoryManager.IsCapturingState = true;
    }

    private void UpdateSelectedAddress()
    {
    }
    
    /// <summary>
    /// Empties AddressDatas in place, so bindings to the collection see the change, then refreshes
    /// the address picker.
    /// </summary>
    private void ResetAddresses(bool isExisting = false)
    {
        // Clear the ViewModel's collection
        if (ViewModel.AddressDatas.Count > 0)
        {
            ViewModel.AddressDatas.Clear();
        }
        UpdateAddressListPicker(isExisting);
    }

    /// <summary>
    /// Lets the user pick a CSV or XLSX file, using per-platform file type identifiers. A cancelled
    /// pick returns with no change. On Android the file is copied into the cache first, and a null
    /// path from that copy also ends the import without change.
    /// </summary>
    private async void OnImportAddressesClicked(object sender, EventArgs e)
    {
        try
        {
            // File picker options
            var customFileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".csv", ".xlsx" } },
                { DevicePlatform.macOS, new[] { "csv", "xlsx" } },
                { DevicePlatform.iOS, new[] { "public.comma-separated-values-text", "org.openxmlformats.spreadsheetml.sheet" } },
                { DevicePlatform.Android, new[] { "text/comma-separated-values", "text/csv", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" } }
            });

            // Open file picker
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "orm.user.csv.import",
                FileTypes = customFileType
            });

            if (result == null) return; // User canceled
            
            string? filePath = null;
            
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // Copy to cache folder on Android
                filePath = await FileCachingService.CopyToCache(result.FullPath);
            } else
            {
                // Use directly all other platforms
                filePath = result.FullPath;
            }

            // FAIL-SAFE
            if (filePath == null) return; // Could not copy to cache on Android

            // Read and parse the file
            ResetAddresses(false);

            // Update ListView/Picker
            UpdateAddressListPicker(false);
        }
        catch (Exception ex)
        {
            // Any exception from the picker or the copy is shown in an alert rather than rethrown.
            await DisplayAlert("orm.user.csv.error.gn", $"orm.user.csv.error.{ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Raises PropertyChanged under the name "ViewModel", forces a layout pass on the picker
    /// container with its current frame, then selects row 0.
    /// </summary>
    private void UpdateAddressListPicker(bool isExisting = false)
    {
        // Refresh the picker
        OnPropertyChanged(nameof(ViewModel));
        addressListPickerContainer.Layout(addressListPickerContainer.Frame);

        // Activate zero row initially
        addressListPicker.SelectedIndex = 0;
    }

    // Delete Label Action
    private void DeleteLabelObject()
    {
        // Does nothing without a selection. If the selected text object is open in the inline
        // editor, the editor's text is written back first and the editor is torn down.
        // IsUpdatingText stays true during that write-back.
        if (ViewModel.SelectedLabelObject == null) 
            return;
        
        // Check if this label's inline editor is currently active and save changes before removal
        if (ViewModel.CurrentInlineEditor != null && ReferenceEquals(ViewModel.CurrentInlineEditorObject, ViewModel.SelectedLabelObject))
        {
            if (ViewModel.SelectedLabelObject is TextLabelObject textObj)
            {
                ViewModel.IsUpdatingText = true;
                textObj.Text = ViewModel.CurrentInlineEditor.Text ?? "";
                ViewModel.CurrentInlineEditorObject.ObjectContainer = null;
                ViewModel.CurrentInlineEditor = null;
                ViewModel.CurrentInlineEditorObject = null;
                ViewModel.EditMode = EditMode.Hidden;
                ViewModel.IsUpdatingText = false;
            }
        }

        // The index is read before removal, so the deletion record can put the object back in the
        // same place on undo. LastIndexOf returns -1 if the object is not in the list.
        int removeAtIndex = ViewModel.LabelObjects.LastIndexOf(ViewModel.SelectedLabelObject);
        ViewModel.LabelObjects.Remove(ViewModel.SelectedLabelObject);
        ViewModel.HistoryManager.CaptureObjectDeletionState(ViewModel.SelectedLabelObject, removeAtIndex);
        ViewModel.MarkLabelDirty();
        // After the deletion record, a snapshot of the remaining objects and the canvas is added
        // to the history.
        ViewModel.HistoryManager.AddState(ViewModel.LabelObjects, ViewModel.LabelCanvas);
    }
    #endregion

    #region Address Properties
    /// <summary>
    /// Only address text objects change here. Undo state is captured before the change when
    /// HistoryManager exists, then capture is turned back on before the buttons are restyled.
    /// </summary>
    private void SetAddressBarcodePosition(bool above)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject && ViewModel.SelectedLabelObject.IsAddress)
        {
            if (ViewModel.HistoryManager != null)
            {
                ViewModel.HistoryManager.IsCapturingState = false;
                ViewModel.MarkLabelDirty();
                ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
            }
            
            TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;
            textObj.BarcodePositionAbove = above;
            ViewModel.HistoryManager.IsCapturingState = true;

            UpdateAddressBarcodePositionButtons(above);
        }
    }

    /// <summary>
    /// Highlights the Above button when above is true and the Below button otherwise, so exactly
    /// one is active.
    /// </summary>
    private void UpdateAddressBarcodePositionButtons(bool above)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject && ViewModel.SelectedLabelObject.IsAddress)
        {
            ViewModel.HistoryManager.IsCapturingState = false;

            AddressBarcodeAboveButton.BackgroundColor = above
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressBarcodeAboveButton.TextColor = above
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AddressBarcodeBelowButton.BackgroundColor = !above
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressBarcodeBelowButton.TextColor = !above
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    // Address Style Methods
    private void UpdateAddressStyleButton(Button button, bool isActive)
    {
        // Like UpdateTextStyleButton, but it tolerates a null button, since the address controls
        // are also null-checked when the panel opens.
        if (button != null && ViewModel.SelectedLabelObject is TextLabelObject)
        {
            ViewModel.HistoryManager.IsCapturingState = false;

            button.TextColor = isActive
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            button.BackgroundColor = isActive
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Same sequence as SetTextAlignment, limited to address text objects and their own button set.
    /// </summary>
    private void SetAddressAlignment(TextAlignmentOption alignment)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject && ViewModel.SelectedLabelObject.IsAddress)
        {
            TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;

            ViewModel.MarkLabelDirty();
            ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);

            textObj.Alignment = alignment;   
            ViewModel.HistoryManager.IsCapturingState = false;

            switch (alignment)
            {
                case TextAlignmentOption.Left:
                    textObj.Alignment = TextAlignmentOption.Left;
                    break;
                case TextAlignmentOption.Center:
                    textObj.Alignment = TextAlignmentOption.Center;
                    break;
                case TextAlignmentOption.Right:
                    textObj.Alignment = TextAlignmentOption.Right;
                    break;
            }
            
            UpdateAddressAlignmentButtons(alignment);
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// The guard accepts any text object, not only address ones, so it also runs for the
    /// non-address selection.
    /// </summary>
    private void UpdateAddressAlignmentButtons(TextAlignmentOption alignment)
    {
        // Update buttons for selected address object
        if (ViewModel.SelectedLabelObject is TextLabelObject)
        {
            ViewModel.HistoryManager.IsCapturingState = false;

            AddressAlignLeftButton.TextColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AddressAlignLeftButton.BackgroundColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressAlignCenterButton.TextColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AddressAlignCenterButton.BackgroundColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressAlignRightButton.TextColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AddressAlignRightButton.BackgroundColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Same sequence as SetAddressBarcodePosition, setting Rotation and restyling the address
    /// rotation buttons.
    /// </summary>
    private void SetAddressRotation(double rotation)
    {
        if (ViewModel.SelectedLabelObject is TextLabelObject && ViewModel.SelectedLabelObject.IsAddress)
        {
            if (ViewModel.HistoryManager != null)
            {
                ViewModel.HistoryManager.IsCapturingState = false;
                ViewModel.MarkLabelDirty();
                ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
            }
            
            TextLabelObject textObj = (TextLabelObject)ViewModel.SelectedLabelObject;
            textObj.Rotation = rotation;
            ViewModel.HistoryManager.IsCapturingState = true;


            UpdateAddressRotationButtons(rotation);
        }
    }

    /// <summary>
    /// Highlights only an exact match among 0, 90, 180 and 270. Other angles leave all four
    /// inactive.
    /// </summary>
    private void UpdateAddressRotationButtons(double rotation)
    {
        // Reset button colors
        if (ViewModel.SelectedLabelObject is TextLabelObject && ViewModel.SelectedLabelObject.IsAddress)
        {
            ViewModel.HistoryManager.IsCapturingState = false;
            
            // Set proper button colors
            AddressRotation0Button.BackgroundColor = rotation == 0
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressRotation0Button.TextColor = rotation == 0
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AddressRotation90Button.BackgroundColor = rotation == 90
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressRotation90Button.TextColor = rotation == 90
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AddressRotation180Button.BackgroundColor = rotation == 180
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressRotation180Button.TextColor = rotation == 180
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AddressRotation270Button.BackgroundColor = rotation == 270
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AddressRotation270Button.TextColor = rotation == 270
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }


    #endregion

    #region Counter Events Handling
    private void UpdateCounterPreview(CounterLabelObject counterObj)
    {
    }



    // Counter Alignment Buttons
    private void SetCounterAlignment(TextAlignmentOption alignment)
    {
        // Captures undo state, sets the alignment, turns capture back on and then restyles. The
        // restyle helper switches capture off and on again around its own work.
        if (ViewModel.SelectedLabelObject is CounterLabelObject counterObj)
        {
            if (ViewModel.HistoryManager != null)
            {
                ViewModel.HistoryManager.IsCapturingState = false;
                ViewModel.MarkLabelDirty();
                ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
            }
            
            counterObj.Alignment = alignment;

            ViewModel.HistoryManager.IsCapturingState = true;
            UpdateCounterAlignmentButtons(alignment);
        }
    }

    /// <summary>
    /// Same three-button highlight as the text alignment buttons, applied to the counter panel.
    /// </summary>
    private void UpdateCounterAlignmentButtons(TextAlignmentOption alignment)
    {
        if (ViewModel.SelectedLabelObject is CounterLabelObject)
        {
            // Reset button styles for Counter object
            ViewModel.HistoryManager.IsCapturingState = false;
            
            CounterAlignLeftButton.BackgroundColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            CounterAlignLeftButton.TextColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            CounterAlignCenterButton.BackgroundColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            CounterAlignCenterButton.TextColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            CounterAlignRightButton.BackgroundColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            CounterAlignRightButton.TextColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }
    #endregion

    #region DateTime Events Handling
    // DateTime Alignment Buttons
    private void SetDateTimeAlignment(TextAlignmentOption alignment)
    {
        // Same steps as SetCounterAlignment, except the buttons are restyled before capture is
        // turned back on here.
        if (ViewModel.SelectedLabelObject is DateTimeLabelObject dateTimeObj)
        {
            if (ViewModel.HistoryManager != null)
            {
                ViewModel.HistoryManager.IsCapturingState = false;
                ViewModel.MarkLabelDirty();
                ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
            }
            
            dateTimeObj.Alignment = alignment;
            
            UpdateDateTimeAlignmentButtons(alignment);
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Same three-button highlight, applied to the date and time panel.
    /// </summary>
    private void UpdateDateTimeAlignmentButtons(TextAlignmentOption alignment)
    {
        if (ViewModel.SelectedLabelObject is DateTimeLabelObject)
        {
            // Reset button styles for DateTime object
            ViewModel.HistoryManager.IsCapturingState = false;
            
            DateTimeAlignLeftButton.BackgroundColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            DateTimeAlignLeftButton.TextColor = alignment == TextAlignmentOption.Left
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            DateTimeAlignCenterButton.BackgroundColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            DateTimeAlignCenterButton.TextColor = alignment == TextAlignmentOption.Center
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            DateTimeAlignRightButton.BackgroundColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            DateTimeAlignRightButton.TextColor = alignment == TextAlignmentOption.Right
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    #endregion

    #region Utility and Label Methods
    /// <summary>
    /// Opens the settings popup with the current unit. Picking a unit assigns
    /// ViewModel.MeasurementUnit. When the view model reports that change,
    /// OnViewModelPropertyChanged routes it to OnUnitChanged, which rebuilds dimensions, canvas and
    /// rulers.
    /// </summary>
    private async void OnSettingsClicked(object sender, EventArgs e)
    {
        try
        {
            // Create settings popup and pass current units
            var popup = new SettingsPopup(ViewModel.MeasurementUnit)
            {
                OnUnitsChanged = (RulerUnit selectedUnit) =>
                {
                    // Update ViewModel's MeasurementUnit directly
                    ViewModel.MeasurementUnit = selectedUnit;
                }
            };

            await MopupService.Instance.PushAsync(popup);
        }
        catch (Exception ex)
        {
            // Popup errors are shown in an alert, not rethrown.
            await DisplayAlert("Error", $"orm.settings.error{ex.Message}", "OK");
        }
    }

    /// <summary>
    /// The rulers take the view model's collections crosswise: the vertical ruler gets
    /// HorzCanvasRuler as ticks and VertCanvasRuler as margins, and the horizontal ruler the
    /// reverse. Each ruler is invalidated so its Skia surface repaints with the new values.
    /// </summary>
    public void UpdateRulers()
    {
        VerticalRuler.Ticks = ViewModel.HorzCanvasRuler;
        VerticalRuler.Margins = ViewModel.VertCanvasRuler;
        VerticalRuler.InvalidateSurface();

        HorizontalRuler.Ticks = ViewModel.VertCanvasRuler;
        HorizontalRuler.Margins = ViewModel.HorzCanvasRuler;
        HorizontalRuler.InvalidateSurface();
    }
    #endregion

    #region Property panel handlers
    /// <summary>
    /// Attaches handlers for the shape type picker and the stroke width entry. Each handler
    /// captures state before and after the change, so undo gets both sides.
    /// </summary>
    private void SetupPropertyPanelHandlers()
    {
        ShapeTypePicker.SelectedIndexChanged += (s, e) =>
        {
            if (ViewModel.SelectedLabelObject is ShapeLabelObject shape)
            {
                ViewModel.HistoryManager.CaptureObjectPropertyState(shape);
                shape.ShapeType = ShapeTypePicker.SelectedItem?.ToString();
                ViewModel.MarkLabelDirty();
                ViewModel.HistoryManager.CaptureObjectPropertyState(shape);
                ViewModel.SelectedLabelObject.RequestRedraw();
            }
        };

        StrokeWidthEntry.TextChanged += (s, e) =>
        {
            if (ViewModel.SelectedLabelObject is ShapeLabelObject shape)
            {
                // float.TryParse uses the current culture. Text that does not parse, such as "" or
                // "abc", is ignored and leaves StrokeWidth unchanged.
                if (float.TryParse(StrokeWidthEntry.Text, out float width))
                {
                    ViewModel.HistoryManager.CaptureObjectPropertyState(shape);
                    shape.StrokeWidth = width;
                    ViewModel.MarkLabelDirty();
                    ViewModel.HistoryManager.CaptureObjectPropertyState(shape);
                    ViewModel.SelectedLabelObject.RequestRedraw();
                }
            }
        };
    }
    #endregion

    #region AUTO UPDATE IN THE DATE AND TIME PROPERTY
    /// <summary>
    /// Same capture sequence as the alignment setters, setting AutoUpdate on a date and time object
    /// and restyling the Yes and No buttons.
    /// </summary>
    private void SetAutoUpdate(bool autoUpdate)
    {
        if (ViewModel.SelectedLabelObject is DateTimeLabelObject dateTimeObj)
        {
            if (ViewModel.HistoryManager != null)
            {
                ViewModel.HistoryManager.IsCapturingState = false;
                ViewModel.MarkLabelDirty();
                ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
            }
            
            dateTimeObj.AutoUpdate = autoUpdate;
            UpdateAutoUpdateButtons(autoUpdate);
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }

    /// <summary>
    /// Exactly one of the Yes and No buttons is active, depending on autoUpdate.
    /// </summary>
    private void UpdateAutoUpdateButtons(bool autoUpdate)
    {
        if (ViewModel.SelectedLabelObject is DateTimeLabelObject)
        {
            ViewModel.HistoryManager.IsCapturingState = false;
            
            AutoUpdateYesButton.BackgroundColor = autoUpdate
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AutoUpdateYesButton.TextColor = autoUpdate
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;

            AutoUpdateNoButton.BackgroundColor = !autoUpdate
                ? ViewModel.ActiveButtonColor
                : ViewModel.InactiveButtonColor;

            AutoUpdateNoButton.TextColor = !autoUpdate
                ? ViewModel.ActiveButtonTextColor
                : ViewModel.InactiveButtonTextColor;
            ViewModel.HistoryManager.IsCapturingState = true;
        }
    }
    #endregion

    #region Background invisible button that handles all tap events in the canvas background
    /// <summary>
    /// Handles taps on the canvas background. If the sender is a Skia view bound to a label object,
    /// and a different object is open for inline editing, that object's borders are cleared and its
    /// edit mode is closed. Then, unless the tap hit a label or a multi-selection is active, every
    /// object is deselected and the inline editor is hidden.
    /// </summary>
    private void OnCanvasBackgroundTapped(object sender, TappedEventArgs e)
    {
        // Get reference to VM
        var vm = BindingContext as MainViewModel;

        // Tapped outside any label, closing lable's edit mode and so hide
        // inline editor
        if (sender is SKCanvasView canvas && canvas.BindingContext is LabelObject obj)
        {
            // Only an editor belonging to another object is closed. Tapping the object being
            // edited keeps its editor open.
            if (ViewModel.CurrentInlineEditorObject != null && !ReferenceEquals(ViewModel.CurrentInlineEditorObject, obj))
            {
                ViewModel.CurrentInlineEditorObject.ClearBordersForAllChildren();
                ViewModel.IsUpdatingText = true;
                ViewModel.CurrentInlineEditorObject.IsEditMode = false;
                ViewModel.CurrentInlineEditorObject.ObjectContainer = null;
            }
        }
        // de-select object on tapping NON-label canvas background

        if (ViewModel != null)
        {
            // Check if tapping empty canvas
            if (!vm.IsTappingOnLabel() && !vm.IsMultiSelectionActive())
            {
                // Deselect if tapping empty canvas
                DeselectAllObjects();
                // EditMode and CurrentInlineEditor are reset after the deselection. This is the
                // same pair DeleteLabelObject resets when it closes an editor.
                ViewModel.EditMode = EditMode.Hidden;
                ViewModel.CurrentInlineEditor = null;
            }
        }
    }
    #endregion

    #region Dehighlight all label objects very useful to deselect any labels on certain events
    /// <summary>
    /// Clears the highlight and the selection and placeholder flags on every object inside one
    /// named capture block, so the whole change is grouped under "Deselect". The address mapping
    /// for the canvas is refreshed afterwards.
    /// </summary>
    public void DeselectAllObjects()
    {
        ViewModel.IsObjectHighlighted = false;
        
        using (ViewModel.HistoryManager.BeginPropertyCaptureBlock($"Deselect"))
        {
            // Actual pairing over the label objects and property
            // change on object
            foreach (var obj in ViewModel.LabelObjects)
            {
                obj.SelectedLabelObject = false;
                obj.PlaceHolder = false;
            }
        }
        
        // Refresh the currently mapped fields related to addresses on the selected canvas
        ViewModel.RefreshCurrentCanvasAddressesMapping();
    }

    // Helper method to deselect labels. It's only difference is that it doesn't
    // call HistoryManager.BeginPropertyCaptureBlock because otherwise during undo redo
    // it would create some unwanted errors from CaptureObjectPropertyState inside
    // with this state: IsObjectHighlighted.SelectedLabelObject = False, Not in SelectMode -> Mismatch
    private void DeselectAllObjectsWhileUndoRedo()
    {
        // Also leaves the address mapping untouched, unlike DeselectAllObjects.
        ViewModel.IsObjectHighlighted = false;
        
        // Actual pairing over the label objects and property
        // change on object
        foreach (var obj in ViewModel.LabelObjects)
        {
            obj.SelectedLabelObject = false;
            obj.PlaceHolder = false;
        }
    }
    #endregion

    #region Print copies Entry logic
    /// <summary>
    /// The copies entry and the Print button are enabled or disabled together. The printer picker
    /// container is laid out again, and the button gets a clip with a corner radius of 4.
    /// </summary>
    private void UpdatePrintCopiesEntryDisability(bool isEnable)
    {
        entryPrintCopies.IsEnabled = isEnable;

        OnPropertyChanged();
        availablePrinterListPickerContainer.Layout(availablePrinterListPickerContainer.Frame);
        btnPrint.Clip = new RoundRectangleGeometry { CornerRadius = 4 };
        btnPrint.IsEnabled = isEnable;
    }

    /// <summary>
    /// Resets the segment counters and the completed count, then chooses the starting index. A
    /// paused job resumes at PrintAddressStartIndex. A new job starts at StartingLabelIndex, with
    /// negative values clamped to 0. Printing is set true before the request and false afterwards,
    /// on success and on failure alike.
    /// </summary>
    private async void BtnPrintClicked(object? sender, EventArgs e)
    {
        // Assume valid printer connected     
        ViewModel.PrintLabelsCountBeforeStop = true;     // Segment to be printed
        ViewModel.PrintSegmentIndex = 0;
        ViewModel.PrintSegmentTotals = [];
        ViewModel.PrintSegmentTotals.Add(0);
        ViewModel.PrintAddressesCompleted = 0;
        
        // Resume logic if printing on pause
        if (ViewModel.PrintingPaused)
        {
            ViewModel.PrintSegmentIndex = ViewModel.PrintAddressStartIndex;
            ViewModel.PrintingPaused = false;
        }
        else
        {
            ViewModel.PrintAddressStartIndex = 0;
            // Validate and apply starting number even when not paused
            if (ViewModel.StartingLabelIndex < 0)
                ViewModel.StartingLabelIndex = 0;
            // PrintSegmentTotals was just reset to [0], so this is 0 + StartingLabelIndex.
            // Example: StartingLabelIndex 3 gives PrintSegmentIndex 3.
            ViewModel.PrintSegmentIndex = ViewModel.PrintSegmentTotals[0] + ViewModel.StartingLabelIndex;
        }

        try
        {
            // Activate printing state
            ViewModel.Printing = true;
            
            // The printer is the AvailablePrinters entry at the picker's selected index. A job
            // name of "Label" is passed along with the copy count, the before-stop flag and the
            // starting label index.
            PrintingService.PrintAddressLabels(ViewModel.LabelObjects,
                ViewModel.SelectedLabelSize,
                ViewModel.CurrentAddressMapping,
                ViewModel.AddressDatas,
                ViewModel.AvailablePrinters[AvailablePrinterListPicker.SelectedIndex].SharingName!,
                ViewModel.PrintPaused,
                "Label",
                ViewModel.PrintLabelsCount,
                ViewModel.PrintLabelsCountBeforeStop,
                ViewModel.StartingLabelIndex);
            
            // Always reset printing state after print request completes
            ViewModel.Printing = false;
        }
        catch (Exception ex)
        {
            // Errors are logged, Printing is reset, and an alert shows the message.
            Debug.WriteLine($"Error occurred while printing: {ex.Message}");
            // Reset printing state on error to prevent stuck state
            ViewModel.Printing = false;
            await DisplayAlert("Error", $"Error occurred while printing: {ex.Message}", "OK");
        }
    }
    #endregion

    #region Position and Size Panel
    /// <summary>
    /// Returns on null. Otherwise it converts the object's stored position and size for display in
    /// the current unit. For a unit other than millimetres, centimetres or inches, the stored
    /// values are shown unconverted.
    /// </summary>
    private void UpdatePositionSizePanel(LabelObject obj)
    {
        if (obj == null) return;
        
        // Update position and size values for UI display
        double x = obj.X; // this.X must be converted to MM, to find LabelWidthMM
        double y = obj.Y;
        double width = obj.Width;
        double height = obj.Height;

        // Unit conversions for display in current unit
        switch(ViewModel.MeasurementUnit)
        {
            case RulerUnit.Millimeters:
                x = x.ToMillimeters();
                y = y.ToMillimeters();
                width = width.ToMillimeters();
                height = height.ToMillimeters();
                break;
            case RulerUnit.Centimeters:
                x = x.ToCentimeters();
                y = y.ToCentimeters();
                width = width.ToCentimeters();
                height = height.ToCentimeters();
                break;
            case RulerUnit.Inches:
                x = x.ToInches();
                y = y.ToInches();
                width = width.ToInches();
                height = height.ToInches();
                break;
        }
        
        // Update UI Elements
        entryLabelObjectX.Text = x.ToString("0.0");
        // Values are formatted to one decimal place. For example, 12.34 is shown as "12.3".
        entryLabelObjectY.Text = y.ToString("0.0");
        entryLabelObjectWidth.Text = width.ToString("0.0");
        entryLabelObjectHeight.Text = height.ToString("0.0");
    }
    #endregion

    #region IMBPROPERTIESPANEL ADDRESSES EVENTS HANDLERS
    /// <summary>
    /// When any IMB field changes, save the values to the selected object if it's an address object
    /// </summary>
    private void ImbBarcodeIdEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        // Shared by the four IMB TextChanged handlers. Capture is switched off and the pre-change
        // state is captured. For an address text object, the field is then set (null becomes
        // empty) and capture is switched on again before a modification record with old and new
        // text and the value 5 is added. For any other selection, capture is only switched back
        // on.
        if (ViewModel.HistoryManager != null)
        {
            ViewModel.HistoryManager.IsCapturingState = false;
            ViewModel.MarkLabelDirty();
            ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
        }
        
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj && textObj.IsAddress)
        {
            textObj.ImbBarcodeId = eventArgs.NewTextValue ?? string.Empty;
            ViewModel.MarkLabelDirty();
            
            // Push modified state to the 5 first undo-redo layers
            ViewModel.HistoryManager.IsCapturingState = true;
            ViewModel.HistoryManager.CaptureObjectModificationState(
                ViewModel.SelectedLabelObject,
                eventArgs.OldTextValue,
                eventArgs.NewTextValue,
                5
            );
        }
        else if (ViewModel.HistoryManager != null)
        {
            // Not an address: nothing to capture, capturing goes on as before
            ViewModel.HistoryManager.IsCapturingState = true;
        }

        // The position and size entries are refreshed after every IMB keystroke.
        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
    }

    /// <summary>
    /// Same sequence as ImbBarcodeIdEntryChanged, writing ImbServiceType.
    /// </summary>
    private void ImbServiceTypeEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (ViewModel.HistoryManager != null)
        {
            ViewModel.HistoryManager.IsCapturingState = false;
            ViewModel.MarkLabelDirty();
            ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);

        }
        
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj && textObj.IsAddress)
        {
            textObj.ImbServiceType = eventArgs.NewTextValue ?? string.Empty;
            ViewModel.MarkLabelDirty();

            // Push modified state to the 5 first undo-redo layers
            ViewModel.HistoryManager.IsCapturingState = true;
            ViewModel.HistoryManager.CaptureObjectModificationState(
                ViewModel.SelectedLabelObject,
                eventArgs.OldTextValue,
                eventArgs.NewTextValue,
                5
            );
        }
        else if (ViewModel.HistoryManager != null)
        {
            // Not an address: nothing to capture, capturing goes on as before
            ViewModel.HistoryManager.IsCapturingState = true;
        }

        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
    }

    /// <summary>
    /// Same sequence as ImbBarcodeIdEntryChanged, writing ImbMailerId.
    /// </summary>
    private void ImbMailerIdEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (ViewModel.HistoryManager != null)
        {
            ViewModel.HistoryManager.IsCapturingState = false;
            ViewModel.MarkLabelDirty();
            ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
        }
        
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj && textObj.IsAddress)
        {
            textObj.ImbMailerId = eventArgs.NewTextValue ?? string.Empty;
            ViewModel.MarkLabelDirty();

            // Push modified state to the 5 first undo-redo layers
            ViewModel.HistoryManager.IsCapturingState = true;
            ViewModel.HistoryManager.CaptureObjectModificationState(
                ViewModel.SelectedLabelObject,
                eventArgs.OldTextValue,
                eventArgs.NewTextValue,
                5
            );
        }
        else if (ViewModel.HistoryManager != null)
        {
            // Not an address: nothing to capture, capturing goes on as before
            ViewModel.HistoryManager.IsCapturingState = true;
        }

        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
    }

    /// <summary>
    /// Same sequence as ImbBarcodeIdEntryChanged, writing ImbSerialNumber.
    /// </summary>
    private void ImbSerialNumberEntryChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (ViewModel.HistoryManager != null)
        {
            ViewModel.HistoryManager.IsCapturingState = false;
            ViewModel.MarkLabelDirty();
            ViewModel.HistoryManager.CaptureObjectPropertyState(ViewModel.SelectedLabelObject);
        }
        
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj && textObj.IsAddress)
        {
            textObj.ImbSerialNumber = eventArgs.NewTextValue ?? string.Empty;
            ViewModel.MarkLabelDirty();

            // Push modified state to the 5 first undo-redo layers
            ViewModel.HistoryManager.IsCapturingState = true;
            ViewModel.HistoryManager.CaptureObjectModificationState(
                ViewModel.SelectedLabelObject,
                eventArgs.OldTextValue,
                eventArgs.NewTextValue,
                5
            );
        }
        else if (ViewModel.HistoryManager != null)
        {
            // Not an address: nothing to capture, capturing goes on as before
            ViewModel.HistoryManager.IsCapturingState = true;
        }

        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
    }

    // Unfocused events to ensure bound values are synced
    private void ImbBarcodeIdEntryUnfocused(object sender, FocusEventArgs e)
    {
        // On leaving an IMB entry, capture is switched on and the entry's final text is written to
        // any selected text object, address or not. That state is captured and the object is asked
        // to redraw. This completes the edit whatever the TextChanged handlers recorded.
        if (ViewModel.HistoryManager != null)
            ViewModel.HistoryManager.IsCapturingState = true;
            
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj)
        {
            // Reads the entry itself rather than event arguments, so the stored value is exactly
            // what the entry shows when focus leaves.
            textObj.ImbBarcodeId = ImbBarcodeIdEntry.Text ?? string.Empty;
            ViewModel.HistoryManager?.CaptureObjectPropertyState(textObj);
            ViewModel.MarkLabelDirty();
        }
        
        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
        ViewModel.SelectedLabelObject?.RequestRedraw();
    }

    /// <summary>
    /// Same steps as ImbBarcodeIdEntryUnfocused, for ImbServiceType.
    /// </summary>
    private void ImbServiceTypeEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (ViewModel.HistoryManager != null)
            ViewModel.HistoryManager.IsCapturingState = true;
            
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj)
        {
            textObj.ImbServiceType = ImbServiceTypeEntry.Text ?? string.Empty;
            ViewModel.HistoryManager?.CaptureObjectPropertyState(textObj);
            ViewModel.MarkLabelDirty();
        }
        
        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
        ViewModel.SelectedLabelObject?.RequestRedraw();
    }

    /// <summary>
    /// Same steps as ImbBarcodeIdEntryUnfocused, for ImbMailerId.
    /// </summary>
    private void ImbMailerIdEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (ViewModel.HistoryManager != null)
            ViewModel.HistoryManager.IsCapturingState = true;
            
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj)
        {
            textObj.ImbMailerId = ImbMailerIdEntry.Text ?? string.Empty;
            ViewModel.HistoryManager?.CaptureObjectPropertyState(textObj);
            ViewModel.MarkLabelDirty();
        }
        
        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
        ViewModel.SelectedLabelObject?.RequestRedraw();
    }

    /// <summary>
    /// Same steps as ImbBarcodeIdEntryUnfocused, for ImbSerialNumber.
    /// </summary>
    private void ImbSerialNumberEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (ViewModel.HistoryManager != null)
            ViewModel.HistoryManager.IsCapturingState = true;
            
        if (ViewModel.SelectedLabelObject is TextLabelObject textObj)
        {
            textObj.ImbSerialNumber = ImbSerialNumberEntry.Text ?? string.Empty;
            ViewModel.HistoryManager?.CaptureObjectPropertyState(textObj);
            ViewModel.MarkLabelDirty();
        }
        
        UpdatePositionSizePanel(ViewModel.SelectedLabelObject);
        ViewModel.SelectedLabelObject?.RequestRedraw();
    }
    #endregion
}
