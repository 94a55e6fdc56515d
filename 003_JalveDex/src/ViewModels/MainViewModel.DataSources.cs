/*
 * Restores the data sources of each object on the current label, then holds the view model's
 * observable state for screens, printers and label size editing. For address objects, rows come
 * from a built-in three-row sample or a data file; the saved row choices are reapplied, the list
 * is stored in SelectedAddressMap under the object's Id, and one row is copied into the object.
 * Barcode objects load every row as a header-keyed dictionary, and their values go into
 * SelectedBarcodeMap. A missing file resets the object so it no longer points at a data source.
 * The Edit* size properties write back to CurrentLabel in inches unless _loadingSizeToEdit is set.
 */
using System.Collections.ObjectModel;
using JalveDex.Models;
using JalveDex.Services;
using LanreviaLogHandler;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Reloads the address and barcode data sources of the objects on the current label.
    /// onAddressesLoaded callback allows the view to populate the picker.
    /// </summary>
    public async Task RestoreDataSourcesAsync(Action<List<AddressData>>? onAddressesLoaded = null)
    {
        // With no label, nothing is restored and UpdatePrintCopies is not reached either.
        if (CurrentLabel == null) return;
        foreach (var obj in CurrentLabel.Objects)
        {
            // Restore address data sources
            if (obj is AddressLabelObject addressObj && !string.IsNullOrEmpty(addressObj.DataSourcePath))
            {
                List<AddressData> addresses;
                // The path value "sample" is reserved and selects the built-in rows instead of
                // reading a file.
                if (addressObj.DataSourcePath == "sample")
                    addresses = new List<AddressData>
                    {
                        new() { Index = 0, Name = "Acme Corp",  Address1 = "456 Oak Avenue", City = "Los Angeles", State = "CA", ZipCode = "90001" },
                        new() { Index = 1, Name = "John Smith", Address1 = "123 Main Street", City = "New York", State = "NY", ZipCode = "10001" },
                        new() { Index = 2, Name = "Jane Doe",   Address1 = "789 Elm Street", City = "Chicago", State = "IL", ZipCode = "60601" },
                    };
                else
                {
                    // A missing file clears the path, the saved rows, the map entry and every
                    // printed field, so later loads skip this object; continue moves on to the
                    // next object.
                    if (!File.Exists(addressObj.DataSourcePath))
                    {
                        addressObj.DataSourcePath = string.Empty;
                        addressObj.DataSourceRows = new List<int>();
                        if (SelectedAddressMap.ContainsKey(addressObj.Id)) SelectedAddressMap.Remove(addressObj.Id);
                        addressObj.Name = string.Empty;
                        addressObj.AddressLine1 = string.Empty;
                        addressObj.AddressLine2 = string.Empty;
                        addressObj.City = string.Empty;
                        addressObj.State = string.Empty;
                        addressObj.ZipCode = string.Empty;
                        addressObj.Country = string.Empty;
                        continue;
                    }
                    addresses = await LoadAddressesFromCsvAsync(addressObj.DataSourcePath);
                }
                // An empty result, such as a header-only file or a read error that was logged,
                // leaves the saved rows and fields untouched and raises no callback.
                if (addresses.Count == 0) continue;

                // Saved row numbers are positions in the loaded list, matching the Index given to
                // each copy below. For example, saved rows [2, 0] flag items 0 and 2 as selected,
                // and item 2 becomes the current picker item.
                var savedRows = addressObj.DataSourceRows ?? new List<int>();
                var savedIndices = new HashSet<int>(savedRows);
                var selected = addresses.Select((a, i) => new AddressData {
                    Index = i, Name = a.Name, Address1 = a.Address1, Address2 = a.Address2,
                    City = a.City, State = a.State, ZipCode = a.ZipCode, Country = a.Country,
                    IsSelected = savedIndices.Contains(i),
                    IsCurrentSelectedPickerItem = savedRows.Count > 0 && savedRows[0] == i
                }).ToList();
                SelectedAddressMap[addressObj.Id] = selected;
                // This is overwritten by each address object, so after the loop it holds the list
                // of the last one loaded.
                _globalImportedAddresses = addresses;
                // The saved first row wins. Another selected row is used only when that first row
                // is out of range in the new list. If neither is found, the object keeps its
                // stored field values.
                var first = selected.FirstOrDefault(a => a.IsCurrentSelectedPickerItem)
                         ?? selected.FirstOrDefault(a => a.IsSelected);
                if (first != null)
                {
                    addressObj.Name = first.Name; addressObj.AddressLine1 = first.Address1;
                    addressObj.AddressLine2 = first.Address2; addressObj.City = first.City;
                    addressObj.State = first.State; addressObj.ZipCode = first.ZipCode;
                    addressObj.Country = first.Country;
                }
                // The callback receives the unflagged list, once per address object that loaded
                // rows.
                onAddressesLoaded?.Invoke(addresses);
            }

            // Restore barcode data sources
            if (obj is BarcodeLabelObject barcodeObj
                && barcodeObj.UseDataSource
                && !string.IsNullOrEmpty(barcodeObj.DataSourcePath))
            {
                List<Dictionary<string, string>> allRows;
                if (barcodeObj.DataSourcePath == "sample")
                    allRows = new List<Dictionary<string, string>>
                    {
                        new() { ["Name"] = "Acme Corporation", ["SKU"] = "SKU-12345", ["Barcode"] = "1234567890123", ["SerialNumber"] = "SN-ABC-12345" },
                        new() { ["Name"] = "TechCo Inc",       ["SKU"] = "SKU-67890", ["Barcode"] = "9876543210987", ["SerialNumber"] = "SN-XYZ-67890" },
                        new() { ["Name"] = "DataSoft LLC",     ["SKU"] = "SKU-11223", ["Barcode"] = "5555666677778", ["SerialNumber"] = "SN-DEF-11223" },
                    };
                else
                {
                    // A missing barcode file turns the data source off and restores the manually
                    // entered value, or empty if there is none.
                    if (!File.Exists(barcodeObj.DataSourcePath))
                    {
                        barcodeObj.DataSourcePath = string.Empty;
                        barcodeObj.DataSourceColumn = string.Empty;
                        barcodeObj.AvailableColumns = new List<string>();
                        barcodeObj.AllRowsData = new List<Dictionary<string, string>>();
                        barcodeObj.PreviewData = new Dictionary<string, string>();
                        barcodeObj.UseDataSource = false;
                        if (SelectedBarcodeMap.ContainsKey(barcodeObj.Id)) SelectedBarcodeMap.Remove(barcodeObj.Id);
                        barcodeObj.BarcodeData = barcodeObj.ManualBarcodeData ?? string.Empty;
                        continue;
                    }
                    allRows = await LoadAllRowsFromCsvAsync(barcodeObj.DataSourcePath);
                }
                if (allRows.Count == 0) continue;

                // All rows are built from the same header array, so the keys of the first row name
                // every column.
                barcodeObj.AllRowsData = allRows;
                barcodeObj.AvailableColumns = allRows[0].Keys.ToList();
                barcodeObj.PreviewData = allRows[0];
                // The saved column is kept only if the file still has it. For example, a saved
                // "SKU" against headers Name,Code falls back to "Name".
                var savedCol = !string.IsNullOrEmpty(barcodeObj.DataSourceColumn) && barcodeObj.AvailableColumns.Contains(barcodeObj.DataSourceColumn)
                    ? barcodeObj.DataSourceColumn
                    : barcodeObj.AvailableColumns[0];
                barcodeObj.DataSourceColumn = savedCol;
                // Every row starts selected, and a row without the column yields an empty value.
                // The label then shows the value from the first row.
                var barcodes = allRows.Select((row, i) => new BarcodeData { Index = i, BarcodeValue = row.ContainsKey(savedCol) ? row[savedCol] : string.Empty, IsSelected = true }).ToList();
                SelectedBarcodeMap[barcodeObj.Id] = barcodes;
                if (barcodes.Count > 0) barcodeObj.BarcodeData = barcodes[0].BarcodeValue;
            }
        }

        // This runs once, after every object has been processed.
        UpdatePrintCopies();
    }

    /// <summary>
    /// Parsing runs on the thread pool. Any exception is logged, and the rows gathered before it
    /// are returned. At least a header plus one data row are needed to get any result.
    /// </summary>
    private Task<List<AddressData>> LoadAddressesFromCsvAsync(string filePath)
    {
        return Task.Run<List<AddressData>>(() =>
        {
            var addresses = new List<AddressData>();
            try
            {
                var lines = ReadDataFileRows(filePath);
                if (lines.Count < 2) return addresses;
                // Headers are trimmed and lowercased, so the aliases below match regardless of
                // case or surrounding spaces.
                var headers = lines[0].Select(h => h.Trim().ToLowerInvariant()).ToArray();

                // Aliases are tried in the order given, not in header order, and must match
                // exactly. With headers [name, address, street], the address1 lookup finds
                // "street" before "address", giving column 2.
                int FindColumn(params string[] names)
                {
                    foreach (var name in names)
                    {
                        int index = Array.IndexOf(headers, name);
                        if (index >= 0) return index;
                    }
                    return -1;
                }

                int nameColumn = FindColumn("name", "fullname", "full name", "company", "contact");
                int address1Column = FindColumn("address1", "address 1", "addr1", "street", "address");
                int address2Column = FindColumn("address2", "address 2", "addr2");
                int cityColumn = FindColumn("city", "town");
                int stateColumn = FindColumn("state", "province", "region");
                int zipColumn = FindColumn("zip", "postal", "zipcode");
                int countryColumn = FindColumn("country");
                for (int i = 1; i < lines.Count; i++)
                {
                    // A blank line splits into one empty cell and is skipped. A line of empty
                    // cells separated by commas joins back into commas and is kept.
                    if (string.IsNullOrWhiteSpace(string.Join(",", lines[i]))) continue;
                    var cols = lines[i];

                    // An absent column (-1) or a row shorter than the header gives an empty string
                    // instead of an exception.
                    string GetCol(int index) => index >= 0 && index < cols.Length ? cols[index].Trim() : string.Empty;

                    // Index is the data row number counted from the first line after the header,
                    // so skipped blank lines still use up a number.
                    addresses.Add(new AddressData {
                        Index = i - 1,
                        Name = GetCol(nameColumn), Address1 = GetCol(address1Column), Address2 = GetCol(address2Column),
                        City = GetCol(cityColumn), State = GetCol(stateColumn), ZipCode = GetCol(zipColumn), Country = GetCol(countryColumn)
                    });
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }
            return addresses;
        });
    }

    /// <summary>
    /// Keys keep the header's case after trimming. Short rows are padded with "", and cells beyond
    /// the last header are dropped.
    /// </summary>
    private Task<List<Dictionary<string, string>>> LoadAllRowsFromCsvAsync(string filePath)
    {
        return Task.Run<List<Dictionary<string, string>>>(() =>
        {
            var rows = new List<Dictionary<string, string>>();
            try
            {
                var lines = ReadDataFileRows(filePath);
                if (lines.Count < 2) return rows;
                var headers = lines[0].Select(h => h.Trim()).ToArray();
                for (int i = 1; i < lines.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(string.Join(",", lines[i]))) continue;
                    var cols = lines[i];
                    var row = new Dictionary<string, string>();
                    for (int h = 0; h < headers.Length; h++)
                        row[headers[h]] = h < cols.Length ? cols[h].Trim() : "";
                    rows.Add(row);
                }
            }
            catch (Exception ex) { ex.LogError(); }
            return rows;
        });
    }

    // Header row first: the rows of an Excel sheet, or the lines of a CSV file split on ','
    private static List<string[]> ReadDataFileRows(string filePath)
    {
        // The stream stays open only for this method and is disposed on return.
        using var stream = File.OpenRead(filePath);
        // When ReadExcelRows returns null, the file is read as text and split on every comma, so a
        // quoted field containing a comma becomes several cells.
        return FileService.ReadExcelRows(stream, filePath) ?? File.ReadAllLines(filePath).Select(l => l.Split(',')).ToList();
    }

    private void OnObjectSelected(object? sender, LabelObject obj)
    {
        SelectedObject = obj;
    }

    public void SetDisplayUnit(bool useMillimeters)
    {
        UseMillimeters = useMillimeters;
    }

    [ObservableProperty]
    private string currentScreen = "Home";

    [ObservableProperty]
    private LabelDocument? currentLabel;

    [ObservableProperty]
    private LabelObject? selectedObject;

    [ObservableProperty]
    private ObservableCollection<LabelSize> availableLabelSizes = new();

    [ObservableProperty]
    private ObservableCollection<PrinterInfo> availablePrinters = new();

    [ObservableProperty]
    private PrinterInfo? selectedPrinter;

    /// <summary>
    /// A null selection is ignored, so the print service keeps the printer it already had.
    /// </summary>
    partial void OnSelectedPrinterChanged(PrinterInfo? value)
    {
        if (value == null) return;

        // Remember the printer and make it the one printing uses
        _printService.SelectedPrinter = value;
        // Only the printer name is stored, under the key "pref_last_printer".
        Preferences.Set("pref_last_printer", value.Name);
    }

    /// <summary>
    /// A null option sets SelectedPrinter to null, which the handler above ignores.
    /// </summary>
    partial void OnSelectedPrinterOptionChanged(PickerOption<string, PrinterInfo>? value) => SelectedPrinter = value?.Value;

    [ObservableProperty]
    private bool useMillimeters = false;

    // Templates
    [ObservableProperty]
    private ObservableCollection<LabelTemplate> templates = new();

    // Recent files
    [ObservableProperty]
    private ObservableCollection<RecentFile> recentFiles = new();

    [ObservableProperty]
    private bool isLoading = false;

    [ObservableProperty]
    private string statusMessage = "Ready";

    [ObservableProperty]
    private double zoomLevel = 1.0;

    /// <summary>
    /// While true, the Edit* change handlers do not write to CurrentLabel, so filling the fields
    /// from a size does not resize the label.
    /// </summary>
    private bool _loadingSizeToEdit;

    // Edit fields show millimeters when EditUseMetric (LoadLabelSizeToEdit)
    private double EditToInches(double value) => EditUseMetric ? Math.Round(value / 25.4, 4) : value;

    /// <summary>
    /// With EditUseMetric on, values are millimeters converted to inches rounded to four places.
    /// For example, 101.6 becomes 4.
    /// </summary>
    [ObservableProperty]
    private double editWidth = 4;

    /// <summary>
    /// Each margin and size handler follows this pattern: convert the edited value to inches, then
    /// apply it to the current label if one exists.
    /// </summary>
    partial void OnEditWidthChanged(double value) { if (!_loadingSizeToEdit) CurrentLabel?.SetWidthInches(EditToInches(value)); }

    [ObservableProperty]
    private double editHeight = 6;

    partial void OnEditHeightChanged(double value) { if (!_loadingSizeToEdit) CurrentLabel?.SetHeightInches(EditToInches(value)); }

    [ObservableProperty]
    private bool editUseMetric = false;

    [ObservableProperty]
    private double editMarginTop = 0.0;

    partial void OnEditMarginTopChanged(double value) { if (!_loadingSizeToEdit) CurrentLabel?.SetMarginTopInches(EditToInches(value)); }

    [ObservableProperty]
    private double editMarginBottom = 0.0;

    partial void OnEditMarginBottomChanged(double value) { if (!_loadingSizeToEdit) CurrentLabel?.SetMarginBottomInches(EditToInches(value)); }

    [ObservableProperty]
    private double editMarginLeft = 0.0;

    partial void OnEditMarginLeftChanged(double value) { if (!_loadingSizeToEdit) CurrentLabel?.SetMarginLeftInches(EditToInches(value)); }

    [ObservableProperty]
    private double editMarginRight = 0.0;

    partial void OnEditMarginRightChanged(double value) { if (!_loadingSizeToEdit) CurrentLabel?.SetMarginRightInches(EditToInches(value)); }

    [ObservableProperty]
    private double editCornerRadius = 0.0;

    /// <summary>
    /// The radius value is passed to the label without EditToInches.
    /// </summary>
    partial void OnEditCornerRadiusChanged(double value) { if (!_loadingSizeToEdit) CurrentLabel?.SetCornerRadiusInches(value); }
}
