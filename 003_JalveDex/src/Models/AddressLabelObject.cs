/*
 * Models an address block placed on a label: the recipient lines, their font and spacing, an
 * optional USPS Intelligent Mail barcode and a data source for batch rows. Each
 * [ObservableProperty] field becomes a generated public property that raises PropertyChanged, so
 * anything bound to it refreshes when it changes. The constructor sets ObjectType to Address and a
 * 200 by 100 pixel frame; FormattedAddress builds the printed text from the current fields, and
 * Clone makes an offset copy.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.Models;

public partial class AddressLabelObject : LabelObject
{
    [ObservableProperty]
    private string name = "John Smith";

    [ObservableProperty]
    private string addressLine1 = "123 Main Street";

    [ObservableProperty]
    private string? addressLine2;

    [ObservableProperty]
    private string city = "New York";

    [ObservableProperty]
    private string state = "NY";

    [ObservableProperty]
    private string zipCode = "10001";

    [ObservableProperty]
    private string? country;

    [ObservableProperty]
    private string fontFamily = "Arial";

    [ObservableProperty]
    private double fontSize = 12;

    [ObservableProperty]
    private bool isBold;

    [ObservableProperty]
    private bool isItalic;

    [ObservableProperty]
    private bool isUnderline; // first line only

    [ObservableProperty]
    private TextAlignmentOption textAlignment = TextAlignmentOption.Left;

    [ObservableProperty]
    private string lineSpacingOption = "Normal";

    [ObservableProperty]
    private double lineSpacing = 1.4; // multiple of FontSize

    [ObservableProperty]
    private bool showIntelligentMailBarcode;

    [ObservableProperty]
    private bool barcodeAbove;

    /// <summary>
    /// The codes are kept as digit strings so that leading zeros survive. The defaults hold 2, 3, 6
    /// and 9 zeros, the widths of the barcode ID, service type, mailer ID and serial fields of the
    /// Intelligent Mail tracking code.
    /// </summary>
    [ObservableProperty]
    private string imbBarcodeId = "00";

    [ObservableProperty]
    private string imbServiceType = "000";

    [ObservableProperty]
    private string imbMailerId = "000000";

    [ObservableProperty]
    private string imbSerialNumber = "000000000";

    [ObservableProperty]
    private bool imbAutoIncrementSerial = true;

    [ObservableProperty]
    private string? dataSourcePath; // CSV path, or "sample" for the built-in rows

    /// <summary>
    /// This is a plain auto-property, unlike the fields above, so changing or replacing the list
    /// raises no PropertyChanged.
    /// </summary>
    public List<int> DataSourceRows { get; set; } = new(); // selected rows of the data source

    public AddressLabelObject()
    {
        ObjectType = LabelObjectType.Address;
        Width = 200;
        Height = 100;
    }

    /// <summary>
    /// Name / line 1 / line 2 / "City, State Zip" / country, empty lines left out
    /// </summary>
    public string FormattedAddress
    {
        get
        {
            // The trims remove the comma when parts are empty. With City empty and State "NY", the
            // string ", NY " ends as "NY"; with all three empty it ends as "" and is dropped
            // below.
            var cityLine = $"{City}, {State} {ZipCode}".Trim().Trim(',').Trim();
            // Null, empty and whitespace-only lines are skipped, and lines are joined with "\n" on
            // every platform.
            return string.Join("\n", new[] { Name, AddressLine1, AddressLine2, cityLine, Country }
                .Where(line => !string.IsNullOrWhiteSpace(line)));
        }
    }

    public override LabelObject Clone()
    {
        // IsLocked and IsSelected are not copied, so the copy starts unlocked and unselected.
        // DataSourceRows gets a new list, so editing one object's rows leaves the other's
        // unchanged.
        return new AddressLabelObject
        {
            Id = Guid.NewGuid().ToString(),
            X = X + 10,
            Y = Y + 10,
            Width = Width,
            Height = Height,
            Rotation = Rotation,
            ZIndex = ZIndex,
            Name = Name,
            AddressLine1 = AddressLine1,
            AddressLine2 = AddressLine2,
            City = City,
            State = State,
            ZipCode = ZipCode,
            Country = Country,
            FontFamily = FontFamily,
            FontSize = FontSize,
            IsBold = IsBold,
            IsItalic = IsItalic,
            IsUnderline = IsUnderline,
            TextAlignment = TextAlignment,
            LineSpacingOption = LineSpacingOption,
            LineSpacing = LineSpacing,
            ShowIntelligentMailBarcode = ShowIntelligentMailBarcode,
            BarcodeAbove = BarcodeAbove,
            ImbBarcodeId = ImbBarcodeId,
            ImbServiceType = ImbServiceType,
            ImbMailerId = ImbMailerId,
            ImbSerialNumber = ImbSerialNumber,
            ImbAutoIncrementSerial = ImbAutoIncrementSerial,
            DataSourcePath = DataSourcePath,
            DataSourceRows = new List<int>(DataSourceRows)
        };
    }
}
