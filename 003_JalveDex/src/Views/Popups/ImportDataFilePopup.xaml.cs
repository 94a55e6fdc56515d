/*
 * Lets the user pick a CSV or Excel file, or take built-in sample rows, and turns the data into a
 * header list plus one dictionary per data row, which it hands to the callback supplied at
 * construction. The tap handler records the file path and counts the import by type.
 * ProcessFileAsync then opens the file, and ProcessStreamAsync builds the rows. Headers and rows
 * live in fields shared by the parsing steps, and CreateRowDictionary reads the header field, so
 * headers must be set before any row is built. After the callback runs, a success alert is shown
 * and the popup closes; failures are shown as error alerts.
 */
using JalveDex.Models;
using JalveDex.Services;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Text;

namespace JalveDex.Views;

public partial class ImportDataFilePopup : Popup
{
    /// <summary>
    /// Called with the headers, the row dictionaries and a source string, which is the picked
    /// file's full path or "sample" for the built-in data.
    /// </summary>
    private readonly Action<List<string>, List<Dictionary<string, string>>, string> _onImportComplete;
    /// <summary>
    /// Set from the first parsed row or by UseSampleData, and cleared by ShowInitialView.
    /// </summary>
    private List<string>? _csvHeaders;
    private List<Dictionary<string, string>>? _allRowsData;
    /// <summary>
    /// Empty until a file is picked; CompleteImportAsync passes it to the callback instead of the
    /// bare file name.
    /// </summary>
    private string _currentFilePath = string.Empty;

    public ImportDataFilePopup(Action<List<string>, List<Dictionary<string, string>>, string> onImportComplete)
    {
        InitializeComponent();
        _onImportComplete = onImportComplete ?? throw new ArgumentNullException(nameof(onImportComplete));

        LoadContent();
        RegisterDropEvent();
    }

    /// <summary>
    /// All titles, icons, fonts and colors are assigned here in code rather than in the markup.
    /// </summary>
    private void LoadContent()
    {
        // Initial view titles
        InitialTitleIcon.Text = "📊";
        InitialTitleIcon.FontSize = 26;
        InitialTitleLabel.Text = "Import Data File";
        InitialTitleLabel.FontSize = 24;
        InitialTitleLabel.FontAttributes = FontAttributes.Bold;
        InitialTitleLabel.TextColor = Color.FromArgb("#333333");
        InitialSubtitleLabel.Text = "Import CSV or Excel files to use as data source for labels";
        InitialSubtitleLabel.TextColor = Color.FromArgb("#666666");
        InitialSubtitleLabel.FontSize = 14;

        // Drop Zone
        DropZoneIcon.Text = "📁";
        DropZonePrimaryLabel.Text = "Click to browse files";
        DropZoneSecondaryLabel.Text = "or drag and drop here";

        // Requirements
        RequirementsIcon.Text = "💡";
        RequirementsTitle.Text = "Data File Requirements";
        RequirementsText.Text = "Your CSV or Excel file should contain column headers in the first row.\nExamples: Name, Address, SKU, ProductCode, Barcode, SerialNumber, etc.";

        // Supported Formats
        FormatsTitle.Text = "SUPPORTED FILE FORMATS";
        CsvIcon.Text = "📄";
        CsvLabel.Text = "CSV (.csv)";
        XlsxIcon.Text = "📊";
        XlsxLabel.Text = "Excel (.xlsx)";
        XlsIcon.Text = "📊";
        XlsLabel.Text = "Excel (.xls)";

        // Sample
        SampleTitle.Text = "SAMPLE CSV FORMAT";
        SampleCsvText.Text = "Name,Address,City,State,ZIP,SKU,Barcode\nAcme Corp,123 Main St,New York,NY,10001,SKU-001,1234567890\nTechCo,456 Oak Ave,Los Angeles,CA,90001,SKU-002,9876543210";

        // Buttons
        CancelButton.Text = "Cancel";
        SampleDataButton.Text = "Use Sample Data";

        // Mapping view
        MappingIcon.Text = "🗂\uFE0F";
        MappingTitle.Text = "Column Mapping";

        // Success message
        SuccessIcon.Text = "✓";
        SuccessMessage.Text = "File loaded successfully! Your data is ready to use. The first row's data will be used as preview.";
        CancelButton2.Text = "Cancel";
        BackButton.Text = "⬅ Back";
    }

    private void RegisterDropEvent()
    {
    }

    private async Task ProcessFileAsync(FileResult file)
    {
        try
        {
            // The stream is disposed once processing ends; parsing errors and errors thrown by the
            // callback both end up as an error alert, and the popup stays open.
            await using var stream = await file.OpenReadAsync();
            await ProcessStreamAsync(stream, file.FileName);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Failed to process file: " + ex.Message);
        }
    }

    private async Task ProcessStreamAsync(Stream stream, string fileName)
    {
        // The reader wraps the same stream and is used only when FileService.ReadExcelRows returns
        // null. In that case the whole text is split on CRLF or LF, blank lines are dropped, and
        // each line goes through ParseCsvLine.
        using var reader = new StreamReader(stream);
        // Split into lines. Note: This simple split doesn't handle newlines inside quotes, 
        // but works for standard CSV rows.
        var split = FileService.ReadExcelRows(stream, fileName)?.Select(row => row.ToList()).ToList()
            ?? (await reader.ReadToEndAsync()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(ParseCsvLine).ToList();

        // A header row and at least one data row are required, so a file holding only "Name,SKU"
        // gives a count of 1 and is rejected.
        if (split.Count < 2)
        {
            await ShowErrorAsync("File is empty or has no data rows.");
            return;
        }

        // First line is Header
        _csvHeaders = split[0];

        // Parse all data rows immediately to Dictionaries
        _allRowsData = new List<Dictionary<string, string>>(split.Count - 1);

        // Starts at 1 to skip the header row; every other row becomes a dictionary keyed by
        // header.
        for (int i = 1; i < split.Count; i++)
        {
            var rawValues = split[i];
            _allRowsData.Add(CreateRowDictionary(rawValues));
        }

        await CompleteImportAsync(fileName);
    }

    /// <summary>
    /// Quotes are removed, and commas inside quotes stay in the value. For example, "He said
    /// ""hi""",  x  yields [He said "hi", x]. Each field is trimmed after unquoting, and a trailing
    /// comma adds an empty last field.
    /// </summary>
    private List<string> ParseCsvLine(string line)
    {
        var values = new List<string>();
        var currentVal = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            // This is checked before the plain quote case, so a doubled quote inside a quoted
            // field adds one literal quote instead of toggling the state twice.
            if (c == '"' && inQuotes && i + 1 < line.Length && line[i + 1] == '"')
            {
                // A doubled quote inside quotes is a literal quote
                currentVal.Append(c);
                i++;
            }
            else if (c == '"')
            {
                // Toggle quote state
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                // End of field
                values.Add(currentVal.ToString().Trim());
                currentVal.Clear();
            }
            else
            {
                currentVal.Append(c);
            }
        }

        // Add the last field
        values.Add(currentVal.ToString().Trim());
        return values;
    }

    private Dictionary<string, string> CreateRowDictionary(List<string> values)
    {
        // Requires _csvHeaders to be set already; ProcessStreamAsync assigns it before building
        // any rows.
        var rowDict = new Dictionary<string, string>(_csvHeaders!.Count);

        // Use the smaller length to avoid IndexOutOfRange
        var count = Math.Min(_csvHeaders.Count, values.Count);

        // With headers Name,SKU,ZIP and values [Acme, SKU-1], the result is {Name: Acme, SKU:
        // SKU-1} with no ZIP key, and values beyond the header count are dropped. If a header
        // appears twice, the later column overwrites the earlier one.
        for (int i = 0; i < count; i++)
        {
            rowDict[_csvHeaders[i]] = values[i];
        }

        return rowDict;
    }

    private async Task CompleteImportAsync(string fileName)
    {
        if (_csvHeaders == null || _allRowsData == null) return;

        // The callback runs before any alert, so the consumer already holds the data when the
        // success message appears.
        _onImportComplete(_csvHeaders, _allRowsData, _currentFilePath);

        // DisplayAlert completes only when the user dismisses it, so the popup closes after that.
        await ShowSuccessMessageAsync(fileName);
        await Task.Delay(100);
        await CloseAsync();
    }

    private async Task ShowSuccessMessageAsync(string fileName)
    {
        // With no main page the alert is skipped, but the import still counts as complete.
        var mainPage = Application.Current?.MainPage;
        if (mainPage == null) return;

        var columns = _csvHeaders != null && _csvHeaders.Count > 0
            ? string.Join(", ", _csvHeaders)
            : "No columns detected";

        await mainPage.DisplayAlert("Success", $"File '{fileName}' loaded. These columns are now available:\n\n{columns}", "OK");
    }

    private async Task ShowErrorAsync(string message)
    {
        var mainPage = Application.Current?.MainPage;
        if (mainPage == null) return;

        await mainPage.DisplayAlert("Error", message, "OK");
    }

    /// <summary>
    /// Supplies nine fixed headers and three rows with the source "sample". It closes without
    /// awaiting or showing a success alert, and leaves _currentFilePath untouched.
    /// </summary>
    private void UseSampleData()
    {
        _csvHeaders = new List<string>
        {
            "Name", "Address", "City", "State", "ZIP", "SKU", "ProductCode", "Barcode", "SerialNumber"
        };

        _allRowsData = new List<Dictionary<string, string>>
        {
            CreateSampleRow("Acme Corporation", "123 Main Street", "New York", "NY", "10001", "SKU-12345", "PROD-789", "1234567890123", "SN-ABC-12345"),
            CreateSampleRow("TechCo Inc", "456 Oak Avenue", "Los Angeles", "CA", "90001", "SKU-67890", "PROD-456", "9876543210987", "SN-XYZ-67890"),
            CreateSampleRow("DataSoft LLC", "789 Pine Road", "Chicago", "IL", "60601", "SKU-11223", "PROD-123", "5555666677778", "SN-DEF-11223")
        };

        _onImportComplete(_csvHeaders, _allRowsData, "sample");
        CloseAsync();
    }

    private Dictionary<string, string> CreateSampleRow(string name, string address, string city, string state, string zip, string sku, string productCode, string barcode, string serialNumber)
    {
        return new Dictionary<string, string>
        {
            ["Name"] = name,
            ["Address"] = address,
            ["City"] = city,
            ["State"] = state,
            ["ZIP"] = zip,
            ["SKU"] = sku,
            ["ProductCode"] = productCode,
            ["Barcode"] = barcode,
            ["SerialNumber"] = serialNumber
        };
    }

    /// <summary>
    /// Being async void, this handler catches everything itself, because an escaping exception
    /// could not be observed by the caller.
    /// </summary>
    private async void OnSelectedFilesClicked(object? sender, TappedEventArgs e)
    {
        try
        {
            // Each platform filters differently: Windows and Mac Catalyst use extensions, iOS uses
            // uniform type identifiers, and Android uses MIME types.
            var options = new PickOptions
            {
                PickerTitle = "Select CSV or Excel file",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".csv", ".xlsx", ".xls" } },
                    { DevicePlatform.MacCatalyst, new[] { "csv", "xlsx", "xls" } },
                    { DevicePlatform.iOS, new[] { "public.comma-separated-values-text", "org.openxmlformats.spreadsheetml.sheet", "com.microsoft.excel.xls" } },
                    { DevicePlatform.Android, new[] { "text/csv", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-excel" } },
                })
            };

            var file = await FilePicker.Default.PickAsync(options);
            // Null means the user cancelled the picker, and nothing else happens.
            if (file != null)
            {
                _currentFilePath = file.FullPath;

                // Track data import by file type
                var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
                // The count is taken before parsing, so it is recorded whether or not the file
                // loads; the null-conditional calls skip it when no service is registered.
                MauiProgram.Services?.GetService<ZohoAnalyticsService>()?.IncrementDataImport(
                    GetImportTypeFromExtension(extension), 1);

                await ProcessFileAsync(file);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Failed to select file: " + ex.Message);
        }
    }

    /// <summary>
    /// Any extension other than .xls or .xlsx, including an empty one, is counted as a CSV import.
    /// </summary>
    private DataImportType GetImportTypeFromExtension(string extension)
    {
        return extension switch
        {
            ".csv" => DataImportType.CsvImported,
            ".xls" or ".xlsx" => DataImportType.ExcelImported,
            _ => DataImportType.CsvImported
        };
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        _ = CloseAsync();
    }

    private void OnSampleDataClicked(object? sender, EventArgs e)
    {
        UseSampleData();
    }

    private void OnCancelButtonClicked(object? sender, EventArgs e)
    {
        _ = CloseAsync();
    }

    private void OnBackButtonClicked(object? sender, EventArgs e)
    {
        ShowInitialView();
    }

    /// <summary>
    /// Returns to the first view and discards the parsed headers and rows; the stored file path is
    /// kept.
    /// </summary>
    private void ShowInitialView()
    {
        InitialView.IsVisible = true;
        MappingView.IsVisible = false;
        _csvHeaders = null;
        _allRowsData = null;
    }
}
