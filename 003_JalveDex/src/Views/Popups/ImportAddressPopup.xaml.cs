using JalveDex.Core;
using JalveDex.Models;
using JalveDex.Services;
using LanreviaLogHandler;
using CommunityToolkit.Maui.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JalveDex.Views
{
    public partial class ImportAddressPopup : Popup
    {
        private readonly Action<List<AddressData>, string> _onImportComplete;
        private string[] _csvHeaders;
        private List<string[]> _csvRows;

        // Column picker dropdowns
        private Picker _namePicker;
        private Picker _addressPicker;
        private Picker _address2Picker;
        private Picker _cityPicker;
        private Picker _statePicker;
        private Picker _zipPicker;
        private string _currentFilePath = string.Empty;
        private List<AddressData> _importedAddresses = new List<AddressData>();

        public ImportAddressPopup(Action<List<AddressData>, string> onImportComplete)
        {
            InitializeComponent();
            _onImportComplete = onImportComplete;
            CanBeDismissedByTappingOutsideOfPopup = true;
            LoadContent();
            RegisterDropEvent();
        }
        private void RegisterDropEvent()
        {
#if MACCATALYST // file drop on the platform view (Core/DragDropExtensions.cs)
            Loaded += (sender, args) => 
            {
                DropZoneBorder.RegisterDrop(Handler?.MauiContext, HandleViewDrop);
            };

            Unloaded += (sender, args) => 
            {
                DropZoneBorder.UnRegisterDrop(Handler?.MauiContext);
            };
#endif
        }
        private void OnFilesDroppedWindows(List<string> filePaths)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await HandleViewDrop(filePaths);
            });
        }
        private async Task HandleViewDrop(List<string> filePaths)
        {
            if (!filePaths.Any())
                return;

            string filePath = filePaths[0];
            string fileName = Path.GetFileName(filePath);

            var file = new FileResult(filePath)
            {
                FileName = fileName
            };
            await ProcessFile(file);
        }
        private void LoadContent()
        {
            InitialTitleLabel.Text = LanguageResourceManager.LBL_IMPORT_ADDRESS;
            lblBrowseFiles.Text = LanguageResourceManager.LBL_BROWSE_FILES;
            lblDragDrop.Text = LanguageResourceManager.LBL_DRAG_DROP;
            InitialSubtitleLabel.Text = LanguageResourceManager.MSG_IMPORT_ADDRESS;
            SampleCsvTitle.Text = "📋 SAMPLE CSV FORMAT";
            SampleCsvText.Text = "Name,Address,City,State,ZIP\nJohn Smith,123 Main St,New York,NY,10001\nAcme Corp,456 Oak Ave,Los Angeles,CA,90001\nJane Doe,789 Elm St,Chicago,IL,60601\n";
            ImportCancelButton.Text = LanguageResourceManager.LBL_CANCEL;
            ImportSampleDataButton.Text = LanguageResourceManager.LBL_USE_SAMPLE_DATA;
            MappingTitleLabel.Text = LanguageResourceManager.LBL_MAP_COLUMNS;
            MapCancelButton.Text = LanguageResourceManager.LBL_CANCEL;
            MapBackButton.Text = "← " + LanguageResourceManager.LBL_BACK;
            MapImportButton.Text = LanguageResourceManager.LBL_IMPORT_ADDRESS + " →";
        }

        private async Task ProcessFile(FileResult? file)
        {
            try
            {
                using var stream = await file.OpenReadAsync();
                using var reader = new StreamReader(stream);
                var lines = FileService.ReadExcelRows(stream, file.FileName)
                    ?? (await reader.ReadToEndAsync()).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseCsvLine).ToList();
                if (lines.Count < 2)
                    return;

                _csvHeaders = lines[0];

                // Check for required columns (case-insensitive partial match)
                bool hasName = _csvHeaders.Any(h => h.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0 || h.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0);
                bool hasAddress = _csvHeaders.Any(h => h.IndexOf("Address", StringComparison.OrdinalIgnoreCase) >= 0 || h.IndexOf("Street", StringComparison.OrdinalIgnoreCase) >= 0);
                bool hasCity = _csvHeaders.Any(h => h.IndexOf("City", StringComparison.OrdinalIgnoreCase) >= 0);
                bool hasState = _csvHeaders.Any(h => h.IndexOf("State", StringComparison.OrdinalIgnoreCase) >= 0 || h.IndexOf("Province", StringComparison.OrdinalIgnoreCase) >= 0);
                bool hasZip = _csvHeaders.Any(h => h.IndexOf("ZIP", StringComparison.OrdinalIgnoreCase) >= 0 || h.IndexOf("Postal", StringComparison.OrdinalIgnoreCase) >= 0 || h.IndexOf("Zip Code", StringComparison.OrdinalIgnoreCase) >= 0);

                if (!hasName || !hasAddress || !hasCity || !hasState || !hasZip)
                {
                    await ShowMissingFieldsAlert();
                    return;
                }

                _csvRows = new List<string[]>();
                _currentFilePath = file.FullPath;
                for (int i = 1; i < lines.Count; i++)
                {
                    _csvRows.Add(lines[i]);
                }

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ShowColumnMapping(file.FileName);
                });
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
                await Application.Current.MainPage.DisplayAlert("Error", $"The file could not be imported: {ex.Message}", "OK");
            }
        }

        private string[] ParseCsvLine(string line)
        {
            var result = new List<string>();
            var current = "";
            var inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"' && inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    // A doubled quote inside quotes is a literal quote
                    current += c;
                    i++;
                }
                else if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    result.Add(current.Trim());
                    current = "";
                }
                else
                {
                    current += c;
                }
            }
            result.Add(current.Trim());
            return result.ToArray();
        }

        private void ShowColumnMapping(string fileName)
        {
            // Update file name label
            FileNameLabel.Text = $"{fileName} - Match your file columns to address fields";
            FileNameLabel.TextColor = Color.FromArgb("#666666");
            FileNameLabel.FontSize = 14;

            // Setup preview
            SetupPreview();

            // Setup column mapping dropdowns
            SetupColumnMapping();

            // Switch to mapping view
            InitialView.IsVisible = false;
            MappingView.IsVisible = true;
        }

        private void SetupPreview()
        {
            if (_csvRows == null || _csvRows.Count == 0) return;

            PreviewBorder.IsVisible = true;
            PreviewContent.Children.Clear();

            // Preview header
            PreviewContent.Children.Add(new Label
            {
                Text = "📊 Preview - First 2 rows from your file:",
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#1976D2")
            });

            // Preview table header
            var headerPreview = string.Join(" | ", _csvHeaders.Take(5));
            PreviewContent.Children.Add(new Label
            {
                Text = headerPreview,
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                BackgroundColor = Color.FromArgb("#F5F5F5"),
                Padding = 8
            });

            // Preview rows (max 2)
            for (int i = 0; i < Math.Min(2, _csvRows.Count); i++)
            {
                var rowPreview = string.Join(" | ", _csvRows[i].Take(5));
                PreviewContent.Children.Add(new Label
                {
                    Text = rowPreview,
                    FontSize = 12,
                    Padding = 8
                });
            }
        }

        private void SetupColumnMapping()
        {
            MappingContent.Children.Clear();

            // Section label
            MappingContent.Children.Add(new Label
            {
                Text = "Map Columns to Address Fields:",
                FontAttributes = FontAttributes.Bold,
                FontSize = 16
            });

            var options = new List<string> { "(None)" };
            if (_csvHeaders != null)
                options.AddRange(_csvHeaders);

            // Name row
            _namePicker = CreateMappingRow("Name / Company", options, FindBestMatch(_csvHeaders, "name", "company", "contact"));

            // Address row
            _addressPicker = CreateMappingRow("Address Line 1", options, FindBestMatch(_csvHeaders, "address", "street", "address1"));

            // Address 2 row (optional)
            _address2Picker = CreateMappingRow("Address Line 2 (Optional)", options, 0);

            // City row
            _cityPicker = CreateMappingRow("City", options, FindBestMatch(_csvHeaders, "city", "town"));

            // State row
            _statePicker = CreateMappingRow("State / Province", options, FindBestMatch(_csvHeaders, "state", "province", "region"));

            // ZIP row
            _zipPicker = CreateMappingRow("ZIP / Postal Code", options, FindBestMatch(_csvHeaders, "zip", "postal", "zipcode"));

            // Track analytics
            var analytics = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
            analytics?.IncrementDataImport(DataImportType.ColumnMappingUsed, 1);
        }

        private Picker CreateMappingRow(string labelText, List<string> options, int selectedIndex)
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(150) },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                ColumnSpacing = 16
            };

            grid.Add(new Label
            {
                Text = labelText,
                VerticalOptions = LayoutOptions.Center,
                FontSize = 13
            }, 0, 0);

            var picker = new Picker
            {
                ItemsSource = options,
                SelectedIndex = selectedIndex < options.Count ? selectedIndex : 0
            };

            grid.Add(picker, 1, 0);

            MappingContent.Children.Add(grid);
            return picker;
        }

        private int FindBestMatch(string[] headers, params string[] keywords)
        {
            if (headers == null) return 0;

            for (int i = 0; i < headers.Length; i++)
            {
                var header = headers[i].ToLowerInvariant();
                foreach (var keyword in keywords)
                {
                    if (header.Contains(keyword.ToLowerInvariant()))
                    {
                        return i + 1; // +1 because of "(None)" at index 0
                    }
                }
            }
            return 0; // (None)
        }

        private void ShowInitialView()
        {
            InitialView.IsVisible = true;
            MappingView.IsVisible = false;
            _csvHeaders = null;
            _csvRows = null;
        }

        private async void CompleteImport()
        {
            if (_csvRows == null || _csvHeaders == null)
                return;

            _importedAddresses.Clear();

            int nameIndex = (_namePicker?.SelectedIndex ?? 0) - 1;
            int addressIndex = (_addressPicker?.SelectedIndex ?? 0) - 1;
            int address2Index = (_address2Picker?.SelectedIndex ?? 0) - 1;
            int cityIndex = (_cityPicker?.SelectedIndex ?? 0) - 1;
            int stateIndex = (_statePicker?.SelectedIndex ?? 0) - 1;
            int zipIndex = (_zipPicker?.SelectedIndex ?? 0) - 1;

            foreach (var row in _csvRows)
            {
                var addressData = new AddressData
                {
                    Name = GetValue(row, nameIndex),
                    Address1 = GetValue(row, addressIndex),
                    Address2 = GetValue(row, address2Index),
                    City = GetValue(row, cityIndex),
                    State = GetValue(row, stateIndex),
                    ZipCode = GetValue(row, zipIndex)
                };

                if (!string.IsNullOrWhiteSpace(addressData.Name) || !string.IsNullOrWhiteSpace(addressData.Address1))
                {
                    _importedAddresses.Add(addressData);
                }
            }

            _onImportComplete.Invoke(_importedAddresses, _currentFilePath);

            // Track analytics
            var analytics = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
            analytics?.IncrementDataImport(DataImportType.AddressesImported, 1);

            _ = CloseAsync();
        }

        private string GetValue(string[] row, int index)
        {
            if (index < 0 || index >= row.Length)
                return "";
            return row[index];
        }

        private void UseSampleData()
        {
            _importedAddresses = new List<AddressData>
            {
                new() { Name = "Acme Corp", Address1 = "456 Oak Avenue", City = "Los Angeles", State = "CA", ZipCode = "90001" },
                new() { Name = "John Smith", Address1 = "123 Main Street", City = "New York", State = "NY", ZipCode = "10001" },
                new() { Name = "Jane Doe", Address1 = "789 Elm Street", City = "Chicago", State = "IL", ZipCode = "60601" }
            };

            _onImportComplete.Invoke(_importedAddresses, "sample");

            // Track analytics
            var analytics = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
            analytics?.IncrementDataImport(DataImportType.AddressesImported, 1);

            _ = CloseAsync();
        }

        private async void OnSelectedFilesClicked(object sender, TappedEventArgs e)
        {
            try
            {
                var customFileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".csv", ".xlsx", ".xls" } },
                    { DevicePlatform.MacCatalyst, new[] { "csv", "xlsx", "xls" } }
                });
                var file = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = "Select CSV or Excel file",
                    FileTypes = customFileTypes
                });
                if (file != null)
                {
                    _currentFilePath = file.FullPath;
                    await ProcessFile(file);
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }

        private void OnImportCancelClicked(object sender, EventArgs e)
        {
            _ = CloseAsync();
        }

        private void OnImportSampleDataClicked(object sender, EventArgs e)
        {
            UseSampleData();
        }

        private async void OnMapCancelButtonClicked(object sender, EventArgs e)
        {
            await CloseAsync();
        }

        private void OnMapBackButtonClicked(object sender, EventArgs e)
        {
            ShowInitialView();
        }

        private void OnMapImportButtonClicked(object sender, EventArgs e)
        {
            CompleteImport();
        }

        private async Task ShowMissingFieldsAlert()
        {
            string message = "The required columns are missing.";

            await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
        }
    }
}
