using CommunityToolkit.Maui.Views;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.AppInfrastructure.Helpers;
using LanreviaLogHandler.Services;
#if MACCATALYST
using UIKit;
using CoreGraphics;
#endif

namespace JalveDex.Views.Popups;

public partial class PrintDialogPopup : Popup
{
	private readonly LabelDocument _label;
	private readonly IPrintService _printService;
	private readonly Action<PrintSettings> _onComplete;
	private PrintSettings _printSettings;

    public PrintDialogPopup(LabelDocument label, IPrintService printService, Action<PrintSettings> onComplete, int initialCopies = 1)
	{
		InitializeComponent();
		
		_label = label;
		_printService = printService;
		_onComplete = onComplete;
		_printSettings = new PrintSettings { Copies = initialCopies };

        // Setup button commands
        SetupPickerCommands();

        // Initialize UI state
        CopiesEntry.Text = _printSettings.Copies.ToString();
        
        // Load printers asynchronously
        LoadPrintersAsync();

		UpdatePreview();
	}

    /// <summary>
    /// Setup button commands for the custom buttons to handle async operations
    /// </summary>
    private void SetupPickerCommands()
    {
        // Page Size Picker button commands
        PageSizePicker.DoneCommand = new Command(() =>
        {
            PageSizePicker.IsOpen = false;
        });

        PageSizePicker.CancelCommand = new Command(() =>
        {
            // Just close the picker without making a selection
            PageSizePicker.IsOpen = false;
        });

        // Printer Picker button commands
        PrinterPicker.DoneCommand = new Command(() =>
        {
            PrinterPicker.IsOpen = false;
        });

        PrinterPicker.CancelCommand = new Command(() =>
        {
            // Just close the picker without making a selection
            PrinterPicker.IsOpen = false;
        });
    }

	private async void LoadPrintersAsync()
	{
		var availablePrinters = await _printService.GetAvailablePrintersAsync();
        if (availablePrinters.Count == 0)
        {
            Logger.W("PrintDialogPopup.LoadPrintersAsync: No printers found");
        }

        // Create PrinterSelection items
        var printerSelections = availablePrinters.Select(name => new PrinterSelection(name)).ToList();
        PrinterPicker.ItemsSource = printerSelections;

        // Load last selected printer if available and re-create the actual PrinterSelection it with IsLastPrinter = true
        var lastPrinter = _printService.GetLastSelectedPrinter();
        _printSettings.SelectedPrinter = printerSelections.FirstOrDefault(p => p.Name == lastPrinter) ?? printerSelections.FirstOrDefault();

        // Load last selected page size if available
        var lastPageSize = _printService.GetLastSelectedPageSize();
		if (!string.IsNullOrEmpty(lastPageSize))
		{
            // Convert back to PageSizeSelection using display name mapping
            var lastPageSelection = (PageSize)lastPageSize;
            _printSettings.SelectedPageSize = PageSizePicker.PageSizes.FirstOrDefault(p => p == lastPageSelection);
            PageSizePicker.SelectedPageSize = _printSettings.SelectedPageSize;
		}

        SetPickerTitleLabels();
	}

	private void OnPortraitClicked(object? sender, EventArgs e)
	{
		if (_printSettings.Orientation == PrintOrientation.Portrait)
			return;

        _printSettings.Orientation = PrintOrientation.Portrait;
        
        // Update button background colors
        PortraitButton.BackgroundColor = _printSettings.Orientation == PrintOrientation.Portrait ? Colors.LightBlue : Colors.White;
        LandscapeButton.BackgroundColor = _printSettings.Orientation == PrintOrientation.Landscape ? Colors.LightBlue : Colors.White;
		
		_printService.SetLastSelectedOrientation(_printSettings.Orientation);
		
		UpdatePreview();
	}

	private void OnLandscapeClicked(object? sender, EventArgs e)
	{
		if (_printSettings.Orientation == PrintOrientation.Landscape)
			return;

        _printSettings.Orientation = PrintOrientation.Landscape;
        
        // Update button background colors
        PortraitButton.BackgroundColor = _printSettings.Orientation == PrintOrientation.Portrait ? Colors.LightBlue : Colors.White;
        LandscapeButton.BackgroundColor = _printSettings.Orientation == PrintOrientation.Landscape ? Colors.LightBlue : Colors.White;
		
		_printService.SetLastSelectedOrientation(_printSettings.Orientation);
		
		UpdatePreview();
	}

	private void OnDecreaseCopiesClicked(object? sender, EventArgs e)
	{
		var copies = System.Math.Max(1, _printSettings.Copies - 1);
		_printSettings.Copies = copies;
		CopiesEntry.Text = copies.ToString();
		UpdatePreview();
	}

	private void OnIncreaseCopiesClicked(object? sender, EventArgs e)
	{
		var copies = System.Math.Min(999, _printSettings.Copies + 1);
		_printSettings.Copies = copies;
		CopiesEntry.Text = copies.ToString();
		UpdatePreview();
	}

	private void OnCopiesTextChanged(object? sender, TextChangedEventArgs e)
	{
		if (int.TryParse(e.NewTextValue, out var copies) && copies >= 1 && copies <= 999)
		{
			_printSettings.Copies = copies;
			UpdatePreview();
		}
	}

	private void OnScaleModeChanged(object? sender, CheckedChangedEventArgs e)
	{
        if (!e.Value) return;

        if (sender == ActualSizeRadio)
        {
            _printSettings.Scale = ScaleMode.ActualSize;
            _printSettings.ScalePercent = 0.0f; // Actual size
            CustomScaleEntry.IsEnabled = false;
        }
        else if (sender == FitToLabelRadio)
        {
            _printSettings.Scale = ScaleMode.FitToLabel;
            _printSettings.ScalePercent = 0.0f; // FitToLabel
            CustomScaleEntry.IsEnabled = false;
        }
        else if (sender == CustomScaleRadio)
        {
            _printSettings.Scale = ScaleMode.ActualSize;
            _printSettings.ScalePercent = CustomScaleEntry.Text.ParseFloatSafe();
            CustomScaleEntry.IsEnabled = true;
            CustomScaleEntry.Focus();
        }

		
		UpdatePreview();
	}
	
	private void OnCustomScaleTextChanged(object? sender, TextChangedEventArgs e)
	{
        if (CustomScaleRadio.IsChecked && e.NewTextValue.TryParseFloatSafe(out var scale) && scale > 0)
        {
            _printSettings.ScalePercent = scale;
            UpdatePreview();
        }
	}

	private void UpdatePreview()
	{
		var initialEvent = new ContentInitializedEvent { Result = new InitialRenderResult { Bitmap = null, PageRange = (1, null) } };
        PreviewImage.Source = _label.DrawBitmapFromSchema(initialEvent);
        initialEvent.Cancel(); // we need to cancel again after capturing the first request

		var renderer = new PrintPageViewAdapter(_label, _printService, _printSettings);

		var frame = new CGRect(
			0, 
			0, 
			PreviewImage.WidthRequest, 
			PreviewImage.HeightRequest);

		var page = renderer.CreatePage(frame);

        PreviewImage.Source = page.ImageSource;
        initialEvent.Cancel(); // we need to cancel again after capturing the first request
	}

	private void OnCancelClicked(object? sender, EventArgs e)
	{
		Close();
	}
	
	private void OnPrintClicked(object? sender, EventArgs e)
	{
        // But before closing, move the focus to the Done button at the top of text boxes (if it exists),
        // so the printDialog's text boxes will lose focus.
        PrinterPicker.FocusDoneButton();
        PageSizePicker.FocusDoneButton();

        // then close
        Close();

		MainThread.BeginInvokeOnMainThread(() =>
		{
			_onComplete(_printSettings);
		});
	}
}
