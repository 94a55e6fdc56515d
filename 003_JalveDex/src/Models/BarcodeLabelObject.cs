/*
 * Holds the settings of a barcode element on a label: the encoded value, its symbology, the
 * styling of its human-readable text, and an optional CSV data source with its columns and rows.
 * Each [ObservableProperty] field becomes a generated public property that raises change
 * notifications. The constructor sets the barcode type tag and a 150 by 60 size, and Clone makes
 * an offset duplicate with its own collections.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace JalveDex.Models;

public partial class BarcodeLabelObject : LabelObject
{
    [ObservableProperty]
    private string barcodeData = "123456789012";

    [ObservableProperty]
    private string? manualBarcodeData; // Hardcoded barcode when not using data source

    [ObservableProperty]
    private BarcodeType barcodeType = BarcodeType.Code128;

    [ObservableProperty]
    private bool showHumanReadableText = true;

    [ObservableProperty]
    private bool textIsBold = false;

    [ObservableProperty]
    private bool textIsItalic = false;

    [ObservableProperty]
    private bool textIsUnderline = false;

    [ObservableProperty]
    private double textLetterSpacing = 0;

    [ObservableProperty]
    private bool textBelow = true; // true = text below barcode, false = text above barcode

    [ObservableProperty]
    private bool useDataSource = false; // true = use data source, false = use manual barcode data

    [ObservableProperty]
    private string? dataSourceColumn;

    [ObservableProperty]
    private string barcodeSize = "Medium";

    /// <summary>
    /// The attribute on the generated property keeps the rendered image out of JSON serialization,
    /// so it is not saved with the label.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private ImageSource? barcodeImageSource; // Rendered barcode image

    [ObservableProperty]
    private TextAlignmentOption alignment = TextAlignmentOption.Center;

    [ObservableProperty]
    private string textFontFamily = "Arial";

    [ObservableProperty]
    private double textFontSize = 10;

    [ObservableProperty]
    private TextAlignmentOption textAlignment = TextAlignmentOption.Center;

    [ObservableProperty]
    private Color textColor = Colors.Black;

    [ObservableProperty]
    private string? dataSourcePath; // Path to CSV data source file

    /// <summary>
    /// These three CSV caches are plain auto-properties, so unlike the fields above they raise no
    /// change notification when replaced.
    /// </summary>
    public List<string>? AvailableColumns { get; set; } // Available column headers from CSV

    public List<Dictionary<string, string>>? AllRowsData { get; set; } // All data rows from CSV (for paginated printing)

    public Dictionary<string, string>? PreviewData { get; set; } // Preview data from CSV for editing

    /// <summary>
    /// Every new instance is tagged as a barcode here, including those made by Clone, which never
    /// sets ObjectType itself.
    /// </summary>
    public BarcodeLabelObject()
    {
        ObjectType = LabelObjectType.Barcode;
        Width = 150;
        Height = 60;
    }

    /// <summary>
    /// Reading converts the enum with ToDisplayString. Writing parses the text with
    /// FromDisplayString and assigns BarcodeType, which raises that property's own notification.
    /// </summary>
    public string BarcodeTypeDisplay
    {
        get => BarcodeType.ToDisplayString();
        set => BarcodeType = BarcodeTypeExtensions.FromDisplayString(value);
    }

    /// <summary>
    /// The copy gets a fresh Guid Id and X and Y shifted by 10, so an object at (40, 25) clones to
    /// (50, 35). The CSV lists and dictionaries are copied one level deep into new collections.
    /// BarcodeImageSource keeps the same reference.
    /// </summary>
    public override LabelObject Clone()
    {
        return new BarcodeLabelObject
        {
            Id = Guid.NewGuid().ToString(),
            X = X + 10,
            Y = Y + 10,
            Width = Width,
            Height = Height,
            Rotation = Rotation,
            ZIndex = ZIndex,
            BarcodeData = BarcodeData,
            BarcodeType = BarcodeType,
            ShowHumanReadableText = ShowHumanReadableText,
            ManualBarcodeData = ManualBarcodeData,
            TextBelow = TextBelow,
            BarcodeSize = BarcodeSize,
            Alignment = Alignment,
            TextFontFamily = TextFontFamily,
            TextFontSize = TextFontSize,
            TextIsBold = TextIsBold,
            TextIsItalic = TextIsItalic,
            TextIsUnderline = TextIsUnderline,
            TextLetterSpacing = TextLetterSpacing,
            TextAlignment = TextAlignment,
            TextColor = TextColor,
            BarcodeImageSource = BarcodeImageSource,
            UseDataSource = UseDataSource,
            DataSourceColumn = DataSourceColumn,
            DataSourcePath = DataSourcePath,
            AvailableColumns = AvailableColumns != null ? new List<string>(AvailableColumns) : null,
            AllRowsData = AllRowsData != null ? AllRowsData.Select(d => new Dictionary<string, string>(d)).ToList() : null,
            PreviewData = PreviewData != null ? new Dictionary<string, string>(PreviewData) : null
        };
    }
}
