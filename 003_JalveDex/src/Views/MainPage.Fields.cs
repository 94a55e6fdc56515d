/*
 * Holds the state shared across the main page's partial files: the view model and services, the
 * ruler unit, the pointer resize and drag state with snap targets, and the path of the last
 * imported address CSV. It also holds a helper that trims text to its digits.
 */
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    private MainViewModel _viewModel;
    private IBarcodeGeneratorService _barcodeService;
    private ILabelService _labelService;
    private RulerUnit _rulerUnit;

    // Resize / drag state
    private Point _resizeStartSize;
    private Point _resizeStartPosition;
    private Point _objectStartPosition;
    private string? _currentResizeHandle;
    private LabelObject? _draggedObject;
    private double? _snapX;
    private double? _snapY;

    private string? _currentAddressCsvPath;
    private bool _isStripping;

    // Keeps only the digits of the text, at most maxLength of them (IMb fields)
    private static string StripNonDigits(string? text, int maxLength)
    {
        // char.IsDigit also accepts non-ASCII Unicode digits. For example, "12-34 5" with
        // maxLength 4 becomes "1234", and null becomes "".
        var digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length > maxLength ? digits[..maxLength] : digits;
    }
}
