namespace JalveDex.Models;

/// <summary>
/// One imported address row
/// </summary>
public class AddressData
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address1 { get; set; } = string.Empty;
    public string Address2 { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public bool IsSelected { get; set; } // checked for printing
    public bool IsCurrentSelectedPickerItem { get; set; } // the row shown on the label

    public string DisplayName => $"{Name}, {Address1}, {City}";
}

/// <summary>
/// One data-source value of a barcode object
/// </summary>
public class BarcodeData
{
    public int Index { get; set; }
    public string BarcodeValue { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
}
