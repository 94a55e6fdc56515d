/*
 * Lists the supported barcode symbologies, maps each to a display name in both directions and
 * tells which kinds are 2D.
 */
namespace JalveDex.Models;

public enum BarcodeType
{
    Code128,
    Code39,
    Code93,
    EAN13,
    EAN8,
    UPCA,
    UPCE,
    ITF,
    Codabar,
    QRCode,
    DataMatrix,
    PDF417,
    Aztec,
    IMB
}

public static class BarcodeTypeExtensions
{
    // Display names as BarcodeGeneratorService reads them
    private static readonly Dictionary<BarcodeType, string> DisplayNames = new()
    {
        [BarcodeType.Code128] = "Code 128",
        [BarcodeType.Code39] = "Code 39",
        [BarcodeType.Code93] = "Code 93",
        [BarcodeType.EAN13] = "EAN-13",
        [BarcodeType.EAN8] = "EAN-8",
        [BarcodeType.UPCA] = "UPC-A",
        [BarcodeType.UPCE] = "UPC-E",
        [BarcodeType.ITF] = "ITF",
        [BarcodeType.Codabar] = "Codabar",
        [BarcodeType.QRCode] = "QR Code",
        [BarcodeType.DataMatrix] = "Data Matrix",
        [BarcodeType.PDF417] = "PDF417",
        [BarcodeType.Aztec] = "Aztec",
        [BarcodeType.IMB] = "Intelligent Mail (USPS)"
    };

    /// <summary>
    /// Throws KeyNotFoundException for a value missing from the table, such as an out-of-range
    /// integer cast to BarcodeType.
    /// </summary>
    public static string ToDisplayString(this BarcodeType type) => DisplayNames[type];

    /// <summary>
    /// Matching ignores case. An unknown or null name finds no entry, and the default pair's Key is
    /// then Code128, the enum's zero value.
    /// </summary>
    public static BarcodeType FromDisplayString(string displayName) =>
        DisplayNames.FirstOrDefault(d => string.Equals(d.Value, displayName, StringComparison.OrdinalIgnoreCase)).Key;

    public static bool Is2D(this BarcodeType type) =>
        type is BarcodeType.QRCode or BarcodeType.DataMatrix or BarcodeType.PDF417 or BarcodeType.Aztec;
}
