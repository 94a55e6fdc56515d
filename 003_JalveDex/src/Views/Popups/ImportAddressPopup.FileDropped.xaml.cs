/*
 * A popup for importing addresses that starts on an initial view and takes files either from the
 * app-wide FileDropped event or from a multi-file picker, handing the paths to
 * HandleImportAddressPopupCallback. ShowColumnMapping then swaps to the mapping view, and the
 * Import button goes through CompleteImport, which invokes the stored callback and closes the
 * popup. _filePaths gates the import: it must be non-null before CompleteImport or the Import
 * button will proceed. _csvRows feeds the preview grid, and the Back and Cancel handlers only
 * toggle which view is visible.
 */
using JalveDex.Models;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace JalveDex.Views
{
    public partial class ImportAddressPopup : Popup
    {
        /// <summary>
        /// Null until UseSampleData assigns it; both CompleteImport and OnMapImportButtonClicked
        /// refuse to import while it is null.
        /// </summary>
        private List<string>? _filePaths;
        /// <summary>
        /// SetupPreview treats row 0 as the header row and row 1 as the sample data row.
        /// </summary>
        private List<List<string>>? _csvRows;
        /// <summary>
        /// Invoked once by CompleteImport with an address list and a string, just before the popup
        /// closes.
        /// </summary>
        private Action<List<AddressData>, string>? _importCompleteCallback;

        public ImportAddressPopup(Action<List<AddressData>, string> onImportComplete)
        {
            // InitializeComponent must run first because LoadContent sets IsVisible on views
            // created from the XAML.
            InitializeComponent();
            LoadContent();
            _importCompleteCallback = onImportComplete;  // Store the callback

            RegisterDropEvent();
        }

        /// <summary>
        /// App.FileDropped is static, so it holds a reference to this popup's handler until it is
        /// removed.
        /// </summary>
        private void RegisterDropEvent()
        {
            // Register the drop event using the global static class
            App.FileDropped += OnFilesDroppedWindows;
            
            // Make sure to unregister when the popup is disposed
            this.Closed += (s, e) => {
                // Removing the handler on Closed stops a closed popup from reacting to later drops
                // and stops the static event from keeping it alive.
                App.FileDropped -= OnFilesDroppedWindows;
            };
        }

        /// <summary>
        /// Drops are acted on only while the initial view is showing, so files dropped during
        /// column mapping are ignored; the returned task is discarded.
        /// </summary>
        private void OnFilesDroppedWindows(List<string> filePaths)
        {
            // Check if we're on the initial view
            if (InitialView.IsVisible)
            {
                // Process the dropped files
                _ = HandleImportAddressPopupCallback(filePaths);
            }
        }

        /// <summary>
        /// Leaves the popup on the initial view with the mapping view hidden.
        /// </summary>
        private void LoadContent()
        {
            ShowInitialView();
            SetupColumnMapping();
        }

        /// <summary>
        /// Only sets the label and swaps the two views; it does not build the preview itself.
        /// </summary>
        private void ShowColumnMapping(string fileName)
        {
            // Update UI for column mapping view
            FileNameLabel.Text = fileName;

            // Switch views
            InitialView.IsVisible = false;
            MappingView.IsVisible = true;
        }

        /// <summary>
        /// Fills PreviewContent with one header row and, when data exists, one sample row, each
        /// built by AddPreviewRow.
        /// </summary>
        private void SetupPreview()
        {
            // Clear any existing preview
            PreviewContent.Children.Clear();
            // Cleared so the sample CSV text does not appear alongside the preview rows.
            SampleCsvText.Text = "";

            // Get sample column headers if available
            var sampleColumns = _csvRows?.FirstOrDefault();
            // FirstOrDefault gives null both when _csvRows is null and when it has no rows, so
            // both cases show the fallback header list.
            if (sampleColumns == null)
            {
                // If no data available, just show the UI with column headers
                var headers = new[] { "ID", "Domain", "Business Name", "City", "State/Province", "Telephone", "Street1", "Street2", "Street3", "Zip/Postal Code", "Available", "CountryCode", "BusinessName", "LocationNote", "FirstName", "LastName", "Title", "Phone1", "Phone1Note", "Phone2", "Phone2Note", "Fax", "FaxNote", "email", "Website", "SuppressFlag", "NumberOfAddresses", "AdditionalKeyColumns", "ProductSite" };
                // The fallback has 29 names, matching the grid's 28 fixed columns plus the final
                // star column.
                AddPreviewRow(headers, isHeader: true);
                return;
            }
            else
            {
                // Index 1 is the first row after the header row.
                List<string> dataRow = _csvRows![1];
                AddPreviewRow(sampleColumns.ToArray(), isHeader: true);
                AddPreviewRow(dataRow.ToArray(), isHeader: false);
            }
        }

        /// <summary>
        /// Each call adds a separate Grid, so rows line up only because every row uses the same
        /// column widths.
        /// </summary>
        private void AddPreviewRow(string[] columns, bool isHeader)
        {
            // 28 columns at 200 units each plus one star column that takes whatever width is left.
            var grid = new Grid
            {   
                ColumnDefinitions = {
                    new ColumnDefinition { Width = 200 },   // Column 1
                    new ColumnDefinition { Width = 200 },   // Column 2
                    new ColumnDefinition { Width = 200 },    // Column 3
                    new ColumnDefinition { Width = 200 },   // Column 4
                    new ColumnDefinition { Width = 200 },   // Column 5
                    new ColumnDefinition { Width = 200 },   // Column 6
                    new ColumnDefinition { Width = 200 },   // Column 7
                    new ColumnDefinition { Width = 200 },   // Column 8
                    new ColumnDefinition { Width = 200 },   // Column 9
                    new ColumnDefinition { Width = 200 },   // Column 10
                    new ColumnDefinition { Width = 200 },    // Column 11
                    new ColumnDefinition { Width = 200 },   // Column 12
                    new ColumnDefinition { Width = 200 },   // Column 13
                    new ColumnDefinition { Width = 200 },   // Column 14
                    new ColumnDefinition { Width = 200 },    // Column 15
                    new ColumnDefinition { Width = 200 },    // Column 16
                    new ColumnDefinition { Width = 200 },   // Column 17
                    new ColumnDefinition { Width = 200 },   // Column 18
                    new ColumnDefinition { Width = 200 },   // Column 19
                    new ColumnDefinition { Width = 200 },   // Column 20
                    new ColumnDefinition { Width = 200 },   // Column 21
                    new ColumnDefinition { Width = 200 },    // Column 22
                    new ColumnDefinition { Width = 200 },   // Column 23
                    new ColumnDefinition { Width = 200 },   // Column 24
                    new ColumnDefinition { Width = 200 },    // Column 25
                    new ColumnDefinition { Width = 200 },    // Column 26
                    new ColumnDefinition { Width = 200 },   // Column 27
                    new ColumnDefinition { Width = 200 },   // Column 28
                    new ColumnDefinition { Width = GridLength.Star }   // Last Column (fills remaining space)
                }
            };

            // Cell i is placed in grid column i, so a row with 29 values fills every defined
            // column once.
            for (int i = 0; i < columns.Length; i++)
            {
                var border = new Border
                {
                    StrokeThickness = 1,
                    Stroke = Color.FromArgb("#E0E0E0"),
                    Padding = new Thickness(10, 8),
                    Content = new Label
                    {
                        Text = columns[i],
                        TextColor = Color.FromArgb("#333333"),
                        LineBreakMode = LineBreakMode.TailTruncation
                    }
                };

                // For the last column, don't set a width (let it fill)
                if (i == columns.Length - 1)
                {
                    // In MAUI, -1 means no explicit width request, so the cell takes its width
                    // from the column; with 29 values that is the star column.
                    border.WidthRequest = -1; // Fill available space
                }

                grid.Children.Add(border);
                Grid.SetColumn(border, i);
            }

            // Rows stack in PreviewContent in call order, which puts the header above the data
            // row.
            PreviewContent.Children.Add(grid);
        }

        private void SetupColumnMapping()
        {
        }

        /// <summary>
        /// Resets only visibility; _filePaths and _csvRows keep their values.
        /// </summary>
        private void ShowInitialView()
        {
            // Update UI for initial view
            MainContent.IsVisible = true;

            // Hide mapping view
            InitialView.IsVisible = true;
            MappingView.IsVisible = false;
        }

        private async Task CompleteImport()
        {
            // Any exception here, including the missing-path check, is logged and rethrown to the
            // caller.
            try
            { 
                // Ensure we have all required data
                if (_filePaths == null)
                {
                    // Thrown inside the try, so it is logged by the catch below before being
                    // rethrown.
                    throw new InvalidOperationException("File paths not set");
                }

                // Call the callback with the data
                _importCompleteCallback?.Invoke(new List<AddressData>(), "");

                // Close the popup
                await CloseAsync();
            }
            catch (Exception ex)
            {
                // Log the error to console for debugging
                Console.WriteLine($"Error in CompleteImport: {ex.Message}");
                // Rethrowing lets OnMapImportButtonClicked's catch show the red error state on the
                // button.
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                // The caller shows the error state
                throw;
            }
        }

        /// <summary>
        /// Setting a single file name satisfies CompleteImport's null check before it runs.
        /// </summary>
        private void UseSampleData()
        {
            // Setup sample data
            _filePaths = new List<string> { "SampleShipAddresses.ada" };

            // Setup column mapping and preview
            ShowColumnMapping(_filePaths[0]);

            // Call CompleteImport with sample data using the stored callback
            CompleteImport().ConfigureAwait(false);
        }

        // Event Handlers
        private async void OnSelectedFilesClicked(object sender, TappedEventArgs e) =>
            await HandleImportAddressPopupCallback(
                await FilePickerService.ExtractFilePermissions(
                    await FilePickerService.PickFilesAsync(new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>{ 
                        { DevicePlatform.iOS,    new[] { "public.comma-separated-values-text", "org.openxmlformats.spreadsheetml.sheet", "com.microsoft.excel.xls" } }, { DevicePlatform.MacCatalyst, new[] { "csv", "xlsx", "xls" } }, { DevicePlatform.Android,  new[] { "text/csv", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-excel" } }, 
                        { DevicePlatform.WinUI,  new[] { ".csv", ".xlsx", ".xls" } }, { DevicePlatform.Tizen,  new[] { "text/csv", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-excel" } } 
                    }), true)
                )
            );

        /// <summary>
        /// Cancel on the initial view returns to that same view rather than closing the popup.
        /// </summary>
        private void OnImportCancelClicked(object sender, EventArgs e) =>
            ShowInitialView();

        private void OnImportSampleDataClicked(object sender, EventArgs e) =>
            UseSampleData();

        private void OnMapCancelButtonClicked(object sender, EventArgs e) =>
            ShowInitialView();

        /// <summary>
        /// Unlike ShowInitialView, this leaves MainContent's visibility unchanged.
        /// </summary>
        private void OnMapBackButtonClicked(object sender, EventArgs e)
        {
            MappingView.IsVisible = false;
            InitialView.IsVisible = true;
        }

        /// <summary>
        /// With no file paths, it briefly flags the button and imports nothing; otherwise it
        /// imports and closes, showing an error state if that fails.
        /// </summary>
        private async void OnMapImportButtonClicked(object sender, EventArgs e) 
        {
            // Validation
            if (_filePaths == null)
            {
                // Show validation errors on buttons instead of popup
                if (_filePaths == null || _filePaths.Count == 0)
                {
                    // The button shows "Map Fields" in red for 2 seconds, then returns to "Import"
                    // in black.
                    MapImportButton.Text = "Map Fields";
                    MapImportButton.TextColor = Colors.Red;
                    await Task.Delay(2000);
                    MapImportButton.Text = "Import";
                    MapImportButton.TextColor = Colors.Black;
                }

                // Returning here means neither CompleteImport nor CloseAsync runs.
                return;
            }


            // When a callback is set, CompleteImport invokes it and closes the popup; otherwise
            // the popup just closes.
            try
            {
                // Call the import callback
                if (_importCompleteCallback != null)
                {
                    // Complete the import (it closes the popup)
                    await CompleteImport();
                }
                else
                {
                    // Close the popup
                    await CloseAsync();
                }
            }
            catch (Exception ex)
            {
                // Log error
                Console.WriteLine($"Error during import: {ex.Message}");
                
                // Update UI to show error state
                MapImportButton.Text = "IMPORT";
                // Only the color changes to show the error, since the text is set to "IMPORT" both
                // here and on reset.
                MapImportButton.TextColor = Colors.Red;
                
                // Reset after delay
                await Task.Delay(2000);
                // After the 2-second delay the button goes back to black, and the popup stays open
                // for another try.
                MapImportButton.Text = "IMPORT";
                MapImportButton.TextColor = Colors.Black;
            }
        }
    }
}
