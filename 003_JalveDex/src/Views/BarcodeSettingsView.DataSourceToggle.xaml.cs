using JalveDex.Models;


namespace JalveDex.Views;


public partial class BarcodeSettingsView : ContentView
{
    /// <summary>
    /// The mode comes from CommandParameter "Manual" or "Data", and any other value does nothing.
    /// The model changes only when the selected object is a BarcodeLabelObject.
    /// </summary>
    private async void OnBarcodeDataSourceToggled(object? sender, EventArgs e)
    {
        if ((sender as Button)?.CommandParameter?.ToString() == "Manual")
        {
            // Update UI
            SetActiveButton(ManualToggleBtn);
            SetInactiveButton(DataToggleBtn);
            ManualBarcodePanel.IsVisible = true;
            DataBarcodePanel.IsVisible = false;

            // Update model
            if (_viewModel?.SelectedObject is BarcodeLabelObject barcodeObj)
            {
                barcodeObj.UseDataSource = false;
                // Restore manual data
                var dataToUse = barcodeObj.ManualBarcodeData ?? string.Empty;
                // Null manual data becomes empty, and RegenerateBarcodeAsync then clears the
                // image.
                barcodeObj.BarcodeData = dataToUse;
                BarcodeDataEntry.Text = dataToUse;
                // The count is shown against 340, for example "12/340 characters".
                BarcodeCharCountLabel.Text = $"{dataToUse.Length}/340 characters";

                // Force immediate save to persist toggle state
                SaveImportedData();

                // Force immediate preview regeneration
                await RegenerateBarcodeAsync();
            }
        }
        else if ((sender as Button)?.CommandParameter?.ToString() == "Data")
        {
            // Update UI
            SetActiveButton(DataToggleBtn);
            SetInactiveButton(ManualToggleBtn);
            ManualBarcodePanel.IsVisible = false;
            DataBarcodePanel.IsVisible = true;

            // Update model
            if (_viewModel?.SelectedObject is BarcodeLabelObject barcodeObj)
            {
                barcodeObj.UseDataSource = true;

                // If we have columns, show the selector with the first column selected
                if (_availableColumns != null && _availableColumns.Count > 0)
                {
                    ShowColumnSelector();

                    // Use existing selection or default to first
                    if (!string.IsNullOrEmpty(_selectedColumn) && _availableColumns.Contains(_selectedColumn))
                    {
                        ColumnPicker.SelectedItem = _availableColumns[_availableColumns.IndexOf(_selectedColumn)];
                        barcodeObj.DataSourceColumn = _selectedColumn;

                        // Show data from the first row
                        if (_allRowsData != null && _allRowsData.Count > 0 && _allRowsData[0].ContainsKey(_selectedColumn))
                        {
                            var rowData = _allRowsData[0][_selectedColumn] ?? string.Empty;
                            barcodeObj.BarcodeData = rowData;
                            BarcodeDataEntry.Text = rowData;
                            BarcodeCharCountLabel.Text = $"{rowData.Length}/340 characters";
                        }
                    }
                    else
                    {
                        // No valid selection - default to first column
                        _selectedColumn = _availableColumns[0];
                        barcodeObj.DataSourceColumn = _selectedColumn;
                        ColumnPicker.SelectedItem = _availableColumns[0];

                        // Show data from the first row
                        if (_allRowsData != null && _allRowsData.Count > 0)
                        {
                            var rowData = _allRowsData[0][_selectedColumn] ?? string.Empty;
                            barcodeObj.BarcodeData = rowData;
                            BarcodeDataEntry.Text = rowData;
                            BarcodeCharCountLabel.Text = $"{rowData.Length}/340 characters";
                        }
                    }

                    // Force immediate preview update to show first row
                    UpdatePreviewForFirstRow();

                    // Also force immediate preview regeneration
                    await RegenerateBarcodeAsync();
                }
            }
        }
    }
}
