using JalveDex.Models;
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views
{
    public partial class ImportDataFilePopup : Popup
    {
        private List<string>? _filePaths;
        private List<Dictionary<string, string>>? _csvRows;
        private Action<List<string>, List<Dictionary<string, string>>, string>? _importCompleteCallback;

        public ImportDataFilePopup(Action<List<string>, List<Dictionary<string, string>>, string> onImportComplete)
        {
            InitializeComponent();
            LoadContent();
            _importCompleteCallback = onImportComplete;

            RegisterDropEvent();
        }

        private void LoadContent()
        {
            ShowInitialView();
        }

        private void RegisterDropEvent()
        {
#if WINDOWS
            // Register the drop event using the global static class
            App.FileDropped += OnFilesDroppedWindows;
            
            // Make sure to unregister when the popup is disposed
            this.Closed += (s, e) => {
                App.FileDropped -= OnFilesDroppedWindows;
            };
#endif
        }

#if WINDOWS
        private void OnFilesDroppedWindows(List<string> filePaths)
        {
            // Check if we're on the initial view
            if (InitialView.IsVisible)
            {
                // Process the dropped files
                _ = HandleImportDataFilePopupCallback(filePaths);
            }
        }
#endif

        private void UseSampleData()
        {
        }


        // Event Handlers
        private async void OnSelectedFilesClicked(object sender, TappedEventArgs e) =>
            await HandleImportDataFilePopupCallback(
                await FilePickerService.ExtractFilePermissions(
                    await FilePickerService.PickFilesAsync(new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>{ 
                        { DevicePlatform.iOS,    new[] { "public.comma-separated-values-text", "org.openxmlformats.spreadsheetml.sheet", "com.microsoft.excel.xls" } }, { DevicePlatform.MacCatalyst, new[] { "csv", "xlsx", "xls" } }, { DevicePlatform.Android,  new[] { "text/csv", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-excel" } }, 
                        { DevicePlatform.WinUI,  new[] { ".csv", ".xlsx", ".xls" } }, { DevicePlatform.Tizen,  new[] { "text/csv", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-excel" } } 
                    }), true)
                )
            );
        private void OnCancelClicked(object sender, EventArgs e) =>
            ShowInitialView();

        private void OnSampleDataClicked(object sender, EventArgs e) =>
            UseSampleData();

        private void OnCancelButtonClicked(object sender, EventArgs e) =>
            ShowInitialView();

        private void OnBackButtonClicked(object sender, EventArgs e)
        {
            MappingView.IsVisible = false;
            InitialView.IsVisible = true;
        }

        private void ShowInitialView()
        {
            // Update UI for initial view
            MainContent.IsVisible = true;

            // Hide mapping view
            InitialView.IsVisible = true;
            MappingView.IsVisible = false;
        }
    }

}
