/*
 * Collects print settings for a label in a popup and shows a live preview of the label placed on
 * the chosen page. The constructor seeds one shared PrintSettings object, wires the picker
 * commands, starts loading printers without waiting, and draws a first preview. Loading printers
 * in turn loads page sizes, which picks a default size and redraws the preview. Every control
 * handler writes into the same settings object, and the ones that affect layout redraw the
 * preview. Cancel hands null to the completion callback, while Print re-reads the text entries and
 * hands over the settings before closing.
 */
using JalveDex.Models;
using JalveDex.Services;
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views.Popups;

public partial class PrintDialogPopup : Popup
{
    private readonly LabelDocument _label;
    private readonly IPrintService _printService;
    private readonly PrintSettings _settings;
    /// <summary>
    /// Called once on either close path: with null on cancel, or with the settings object on print.
    /// </summary>
    private readonly Action<PrintSettings?> _onComplete;
    /// <summary>
    /// Holds only printers whose name contains a fixed substring; the picker shows just their
    /// names, so selections are mapped back by name.
    /// </summary>
    private List<PrinterInfo> _printers = new();
    private List<PrintPageSize> _pageSizes = new();

    public PrintDialogPopup(LabelDocument label, IPrintService printService, Action<PrintSettings?> onComplete, int initialCopies = 1)
    {
        InitializeComponent();
        _label = label;
        _printService = printService;
        _onComplete = onComplete;
        // This single instance is changed in place by every handler and is the object passed to
        // the callback.
        _settings = new PrintSettings { Copies = initialCopies };

        CopiesEntry.Text = initialCopies.ToString();
        SetupPickerCommands();
        // Not awaited, so the preview drawn next has no page size yet and falls back to 8.5 x 11
        // inches.
        LoadPrintersAsync();
        UpdatePreview();
    }

    private void SetupPickerCommands()
    {
        // Printer picker selection
        PrinterPicker.ItemTappedCommand = new Command((param) =>
        {
            // The picker's items are name strings; if two printers share a name, FindIndex maps
            // the selection to the first one.
            if (PrinterPicker.SelectedItem is not string printerName) return;
            var index = _printers.FindIndex(p => p.Name == printerName);
            if (index >= 0)
            {
                _settings.SelectedPrinter = _printers[index];
                // Not awaited; it catches its own errors. It replaces the page size list and
                // reselects a default size for the new printer.
                LoadPageSizesAsync(_printers[index].Name);
            }
        });

        // Page size picker selection
        PageSizePicker.ItemTappedCommand = new Command((param) =>
        {
            if (PageSizePicker.SelectedItem is not string displayName) return;
            var index = _pageSizes.FindIndex(p => p.DisplayName == displayName);
            if (index >= 0)
            {
                _settings.SelectedPageSize = _pageSizes[index];
                UpdatePreview();
            }
        });
    }

    /// <summary>
    /// async void with a catch-all, so a failure only writes a debug message and leaves the pickers
    /// empty.
    /// </summary>
    private async void LoadPrintersAsync()
    {
        try
        {
            var allPrinters = await _printService.GetPrintersAsync();

            // Filter to show only Lanrevia printers
            _printers = allPrinters.Where(p =>
                p.Name.Contains("Lanrevia", StringComparison.OrdinalIgnoreCase)).ToList();

            var printerNames = _printers.Select(p => p.Name).ToList();
            PrinterPicker.ItemsSource = printerNames;

            // Select the user's selected printer if it's an Lanrevia printer, otherwise pick the first Lanrevia one
            var selected = _printService.SelectedPrinter;
            string? nameToSelect = null;
            // The service's current printer is kept only if it survived the name filter, compared
            // by name.
            if (selected != null && _printers.Any(p => p.Name == selected.Name))
            {
                nameToSelect = selected.Name;
            }
            else if (_printers.Count > 0)
            {
                nameToSelect = _printers[0].Name;
            }

            // With no matching printers nothing is selected and no page sizes are loaded, so the
            // preview keeps the default page.
            if (nameToSelect != null)
            {
                PrinterPicker.SelectedItem = nameToSelect;
                // First finds a match because nameToSelect was taken from _printers.
                _settings.SelectedPrinter = _printers.First(p => p.Name == nameToSelect);
                await LoadPageSizesAsync(nameToSelect);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading printers: {ex.Message}");
        }
    }

    private async Task LoadPageSizesAsync(string printerName)
    {
        try
        {
            _pageSizes = await _printService.GetPrinterPageSizesAsync(printerName);

            var displayNames = _pageSizes.Select(p => p.DisplayName).ToList();
            PageSizePicker.ItemsSource = displayNames;

            // Select Letter if available, otherwise the first size
            string? nameToSelect = null;
            // Matches on Name rather than DisplayName, case-insensitive, so the first size whose
            // name contains the word wins.
            var matchIndex = _pageSizes.FindIndex(p =>
                p.Name.Contains("Letter", StringComparison.OrdinalIgnoreCase));
            if (matchIndex >= 0)
            {
                nameToSelect = _pageSizes[matchIndex].DisplayName;
            }
            else if (_pageSizes.Count > 0)
            {
                nameToSelect = _pageSizes[0].DisplayName;
            }

            if (nameToSelect != null)
            {
                PageSizePicker.SelectedItem = nameToSelect;
                // The picker shows display names, so the selection is stored by display name; if
                // two sizes share one, the earliest is used.
                _settings.SelectedPageSize = _pageSizes.First(p => p.DisplayName == nameToSelect);
            }

            // Runs even when the list is empty; SelectedPageSize is then left at its previous
            // value.
            UpdatePreview();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading page sizes: {ex.Message}");
        }
    }

    private void OnPortraitClicked(object? sender, EventArgs e)
    {
        _settings.Orientation = PrintOrientation.Portrait;
        // The selected orientation is shown in blue with white text and the other in grey; the
        // landscape handler mirrors this.
        PortraitButton.BackgroundColor = Color.FromArgb("#0078D4");
        PortraitButton.TextColor = Colors.White;
        LandscapeButton.BackgroundColor = Color.FromArgb("#E0E0E0");
        LandscapeButton.TextColor = Color.FromArgb("#333333");
        UpdatePreview();
    }

    private void OnLandscapeClicked(object? sender, EventArgs e)
    {
        _settings.Orientation = PrintOrientation.Landscape;
        LandscapeButton.BackgroundColor = Color.FromArgb("#0078D4");
        LandscapeButton.TextColor = Colors.White;
        PortraitButton.BackgroundColor = Color.FromArgb("#E0E0E0");
        PortraitButton.TextColor = Color.FromArgb("#333333");
        UpdatePreview();
    }

    private void OnDecreaseCopiesClicked(object? sender, EventArgs e)
    {
        // Copies never drop below 1, while the increase button has no upper bound.
        if (_settings.Copies > 1)
        {
            _settings.Copies--;
            CopiesEntry.Text = _settings.Copies.ToString();
        }
    }

    private void OnIncreaseCopiesClicked(object? sender, EventArgs e)
    {
        _settings.Copies++;
        CopiesEntry.Text = _settings.Copies.ToString();
    }

    private void OnCopiesTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Text that is not a whole number of at least 1 is ignored, so the settings keep the last
        // valid count.
        if (int.TryParse(e.NewTextValue, out var value) && value >= 1)
        {
            _settings.Copies = value;
        }
    }

    private void OnScaleModeChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Radio buttons raise this for both the button being unchecked and the one being checked;
        // only the checked event is handled, so the preview updates once.
        if (!e.Value) return;

        if (ActualSizeRadio.IsChecked)
        {
            _settings.ScaleMode = PrintScaleMode.ActualSize;
            CustomScaleEntry.IsEnabled = false;
        }
        else if (FitToLabelRadio.IsChecked)
        {
            _settings.ScaleMode = PrintScaleMode.FitToLabel;
            CustomScaleEntry.IsEnabled = false;
        }
        else if (CustomScaleRadio.IsChecked)
        {
            _settings.ScaleMode = PrintScaleMode.Custom;
            CustomScaleEntry.IsEnabled = true;
            // On switching to custom mode, the entry's current text is applied; if it does not
            // parse, the previous percent remains.
            if (double.TryParse(CustomScaleEntry.Text, out var scale))
            {
                _settings.CustomScalePercent = scale;
            }
        }

        UpdatePreview();
    }

    private void OnCustomScaleTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Only values in the range (0, 500] take effect; other input leaves the percent and the
        // preview unchanged.
        if (double.TryParse(e.NewTextValue, out var scale) && scale > 0 && scale <= 500)
        {
            _settings.CustomScalePercent = scale;
            UpdatePreview();
        }
    }

    private void UpdatePreview()
    {
        // The scale becomes 1.0 for actual size, percent/100 for custom (150 gives 1.5), or the
        // fit-to-page value.
        try
        {
            // Compute the effective scale factor for the preview
            var scaleFactor = _settings.ScaleMode switch
            {
                PrintScaleMode.ActualSize => 1.0f,
                PrintScaleMode.Custom => (float)(_settings.CustomScalePercent / 100.0),
                PrintScaleMode.FitToLabel => CalculateFitToLabelPreviewScale(),
                _ => 1.0f
            };

            // Render a full preview showing the page with label at the correct scale and position
            var previewBytes = RenderFullPreview(scaleFactor);
            // A null result means rendering failed, and the previous preview image stays in place.
            if (previewBytes != null)
            {
                // The factory makes a fresh stream over the same bytes each time the image source
                // asks for one.
                PreviewImage.Source = ImageSource.FromStream(() => new MemoryStream(previewBytes));
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Preview render error: {ex.Message}");
        }
    }

    /// <summary>
    /// Render a full preview: blank white page with the label image scaled and centered on it.
    /// The page aspect ratio reflects the selected orientation.
    /// </summary>
    private byte[]? RenderFullPreview(float scaleFactor)
    {
        try
        {
            var (pageWidthInches, pageHeightInches) = GetOrientedPageSize();
            // Preview uses 96 pixels per inch; a Letter portrait page becomes 816 x 1056 pixels.
            var pageWidthPx = (int)(pageWidthInches * 96);
            var pageHeightPx = (int)(pageHeightInches * 96);

            // Label dimensions in pixels at 96 DPI
            var labelWidthPx = (float)(_label.Size.WidthInches * 96);
            var labelHeightPx = (float)(_label.Size.HeightInches * 96);

            // Apply scale and center
            var scaledWidth = labelWidthPx * scaleFactor;
            var scaledHeight = labelHeightPx * scaleFactor;
            // Centers the label: a 4 x 6 inch label at scale 1.0 is 384 x 576 px, so on 816 x 1056
            // the offsets are 216 and 240. A label larger than the page gets negative offsets and
            // is clipped.
            var offsetX = (pageWidthPx - scaledWidth) / 2;
            var offsetY = (pageHeightPx - scaledHeight) / 2;

            using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(pageWidthPx, pageHeightPx));
            var canvas = surface.Canvas;
            canvas.Clear(SkiaSharp.SKColors.White);

            // Draw a light border around the page
            using var borderPaint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.LightGray,
                Style = SkiaSharp.SKPaintStyle.Stroke,
                StrokeWidth = 1
            };
            // Inset by one pixel so the stroke's right and bottom edges stay inside the surface.
            canvas.DrawRect(0, 0, pageWidthPx - 1, pageHeightPx - 1, borderPaint);

            // Render label preview and draw scaled/centered
            var labelBytes = _printService.RenderLabelPreview(_label, 1.0);
            // The label is rendered at scale 1.0 and then stretched into destRect, so the scaling
            // happens in DrawBitmap.
            if (labelBytes == null) return null;

            using var stream = new MemoryStream(labelBytes);
            using var bitmap = SkiaSharp.SKBitmap.Decode(stream);
            if (bitmap == null) return null;

            var destRect = new SkiaSharp.SKRect(offsetX, offsetY, offsetX + scaledWidth, offsetY + scaledHeight);
            using var paint = new SkiaSharp.SKPaint
            {
                FilterQuality = SkiaSharp.SKFilterQuality.High,
                IsAntialias = true
            };
            canvas.DrawBitmap(bitmap, destRect, paint);

            using var image = surface.Snapshot();
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Full preview render error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the oriented page size (accounting for portrait/landscape) in inches.
    /// </summary>
    private (float width, float height) GetOrientedPageSize()
    {
        // Without a selected page size, Letter dimensions of 8.5 x 11 inches are used.
        var pageW = (float)(_settings.SelectedPageSize?.WidthInches ?? 8.5);
        var pageH = (float)(_settings.SelectedPageSize?.HeightInches ?? 11.0);

        if (_settings.Orientation == PrintOrientation.Landscape)
        {
            // Landscape just swaps width and height.
            return (pageH, pageW);
        }

        return (pageW, pageH);
    }

    private float CalculateFitToLabelPreviewScale()
    {
        var (pageWidth, pageHeight) = GetOrientedPageSize();

        // 0.25" margins on each side
        var printableWidth = pageWidth - (0.25f * 2);
        // For Letter portrait, the printable area is 8.0 x 10.5 inches.
        var printableHeight = pageHeight - (0.25f * 2);

        var labelWidth = (float)_label.Size.WidthInches;
        var labelHeight = (float)_label.Size.HeightInches;

        // Calculate scale to fit (min of both ratios, capped at 1.0)
        var scaleX = printableWidth / labelWidth;
        var scaleY = printableHeight / labelHeight;
        // A 4 x 6 label gives 2.0 and 1.75, which are capped to 1.0, so the label is never
        // enlarged. A 10 x 4 label gives 0.8 and 2.625, so it becomes 0.8.
        return Math.Min(Math.Min(scaleX, scaleY), 1.0f);
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        // The callback runs before the close begins; CloseAsync is not awaited.
        _onComplete(null);
        CloseAsync();
    }

    private void OnPrintClicked(object? sender, EventArgs e)
    {
        // The entry is parsed again because the text handler skips invalid input; here invalid
        // text such as "0" becomes 1 rather than the last valid count.
        _settings.Copies = int.TryParse(CopiesEntry.Text, out var c) && c >= 1 ? c : 1;
        if (_settings.ScaleMode == PrintScaleMode.Custom)
        {
            // Only in custom mode: text that is non-numeric or not positive becomes 100 percent,
            // and no upper limit is applied here.
            _settings.CustomScalePercent = double.TryParse(CustomScaleEntry.Text, out var s) && s > 0 ? s : 100;
        }
        _onComplete(_settings);
        CloseAsync();
    }
}
