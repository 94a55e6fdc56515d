using JalveDex.Models;
using JalveDex.Utilities;
using LanreviaLogHandler;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

#if IOS || MACCATALYST
using Foundation;
using UIKit;
#endif

namespace JalveDex.Services
{
    /// <summary>
    /// Service for sending analytics data to Zoho Analytics
    /// </summary>
    public class ZohoAnalyticsService : IDisposable
    {
        #region Variables
        private HttpClient _httpClient;
        private string _accessToken = string.Empty;
        private Boolean _disposed = false;

        private SettingService _settingService = null;
        private System.Threading.Timer _analyticsTimer;
        private Boolean _isUploading = false;
        private readonly object _analyticsTimerLock = new object();
        #endregion

        #region Properties
        /// <summary>
        /// Current instance of ZohoAnalyticsService
        /// </summary>
        public static ZohoAnalyticsService Instance { get; private set; }

        /// <summary>
        /// In-memory analytics data
        /// </summary>
        public ZohoAnalyticsModel AnalyticsData { get; private set; }
        #endregion

        #region Initialize
        /// <summary>
        /// Constructor to initialize the ZohoAnalyticsService
        /// </summary>
        public ZohoAnalyticsService()
        {
            _httpClient = new HttpClient();
            _settingService = MauiProgram.Services.GetService<SettingService>();

            Instance = this;
            AnalyticsData = new ZohoAnalyticsModel();

            LoadFromStorage();
        }
        #endregion

        #region Track Analytics - Increment Methods
        /// <summary>
        /// Increment object count analytics
        /// </summary>
        public void IncrementObjectCount(LabelObjectType objectType, int count = 1)
        {
            switch (objectType)
            {
                case LabelObjectType.Text:
                    AnalyticsData.ObjectCounts.TextObjects += count;
                    break;
                case LabelObjectType.Barcode:
                    AnalyticsData.ObjectCounts.BarcodeObjects += count;
                    break;
                case LabelObjectType.Address:
                    AnalyticsData.ObjectCounts.AddressObjects += count;
                    break;
                case LabelObjectType.Image:
                    AnalyticsData.ObjectCounts.ImageObjects += count;
                    break;
                case LabelObjectType.Shape:
                    AnalyticsData.ObjectCounts.ShapeObjects += count;
                    break;
                case LabelObjectType.Counter:
                    AnalyticsData.ObjectCounts.CounterObjects += count;
                    break;
                case LabelObjectType.DateTime:
                    AnalyticsData.ObjectCounts.DateObjects += count;
                    break;
            }
        }

        /// <summary>
        /// Increment barcode type analytics
        /// </summary>
        public void IncrementBarcodeType(BarcodeType barcodeType, int count = 1)
        {
            switch (barcodeType)
            {
                case BarcodeType.Code128:
                    AnalyticsData.BarcodeTypes.Code128 += count;
                    break;
                case BarcodeType.Code39:
                    AnalyticsData.BarcodeTypes.Code39 += count;
                    break;
                case BarcodeType.QRCode:
                    AnalyticsData.BarcodeTypes.QrCode += count;
                    break;
                case BarcodeType.EAN13:
                    AnalyticsData.BarcodeTypes.Ean13 += count;
                    break;
                case BarcodeType.UPCA:
                    AnalyticsData.BarcodeTypes.UpcA += count;
                    break;
            }
        }

        /// <summary>
        /// Increment usage stats analytics
        /// </summary>
        public void IncrementUsageStats(UsageStatsType statsType, int count = 1)
        {
            switch (statsType)
            {
                case UsageStatsType.LabelCreated:
                    AnalyticsData.UsageStats.TotalLabelsCreated += count;
                    break;
                case UsageStatsType.LabelPrinted:
                    AnalyticsData.UsageStats.TotalLabelsPrinted += count;
                    break;
                case UsageStatsType.LabelSession:
                    AnalyticsData.UsageStats.LabelSessions += count;
                    break;
                case UsageStatsType.TemplatesUsed:
                    AnalyticsData.UsageStats.TemplatesUsed += count;
                    break;
            }
        }

        /// <summary>
        /// Increment data import analytics
        /// </summary>
        public void IncrementDataImport(DataImportType importType, int count = 1)
        {
            switch (importType)
            {
                case DataImportType.CsvImported:
                    AnalyticsData.DataImport.CsvImported += count;
                    break;
                case DataImportType.ExcelImported:
                    AnalyticsData.DataImport.ExcelImported += count;
                    break;
                case DataImportType.AddressesImported:
                    AnalyticsData.DataImport.AddressesImported += count;
                    break;
                case DataImportType.ColumnMappingUsed:
                    AnalyticsData.DataImport.ColumnMappingUsed += count;
                    break;
            }
        }

        /// <summary>
        /// Increment feature usage analytics
        /// </summary>
        public void IncrementFeatureUsage(FeatureUsageType featureType, int count = 1)
        {
            switch (featureType)
            {
                case FeatureUsageType.LetterSpacing:
                    AnalyticsData.FeatureUsage.LetterSpacingUsed += count;
                    break;
                case FeatureUsageType.BatchPrinting:
                    AnalyticsData.FeatureUsage.BatchPrintingUsed += count;
                    break;
                case FeatureUsageType.TemplateCreated:
                    AnalyticsData.FeatureUsage.TemplateCreated += count;
                    break;
                case FeatureUsageType.DataSourceUsed:
                    AnalyticsData.FeatureUsage.DataSourceUsed += count;
                    break;
                case FeatureUsageType.AutoFit:
                    AnalyticsData.FeatureUsage.AutoFitUsed += count;
                    break;
                case FeatureUsageType.SearchBar:
                    AnalyticsData.FeatureUsage.SearchBarUsed += count;
                    break;
            }
        }

        /// <summary>
        /// Increment template action analytics
        /// </summary>
        public void IncrementTemplateAction(TemplateActionType actionType, int count = 1)
        {
            switch (actionType)
            {
                case TemplateActionType.TemplatesCreated:
                    AnalyticsData.TemplateActions.TemplatesCreated += count;
                    break;
                case TemplateActionType.TemplatesShared:
                    AnalyticsData.TemplateActions.TemplatesShared += count;
                    break;
                case TemplateActionType.TemplateImageUploaded:
                    AnalyticsData.TemplateActions.TemplateImageUploaded += count;
                    break;
            }
        }

        /// <summary>
        /// Increment batch address labels analytics
        /// </summary>
        public void IncrementBatchAddressLabels(int count = 1)
        {
            AnalyticsData.AddressFeatures.BatchAddressLabels += count;
        }
        #endregion

        #region Advance Methods

        /// <summary>
        /// Load analytics data from storage
        /// </summary>
        private void LoadFromStorage()
        {
            var jsonData = Preferences.Default.Get("pref_zoho_analytics_data", string.Empty);
            if (!string.IsNullOrEmpty(jsonData))
            {
                AnalyticsData = JsonConvert.DeserializeObject<ZohoAnalyticsModel>(jsonData)
                    ?? new ZohoAnalyticsModel();
            }
        }
        #endregion
        #region Token Management
        /// <summary>
        /// Validate and generate access token
        /// </summary>
        public async Task<Boolean> ValidateAccessToken()
        {
            try
            {
                var tokenJson = Preferences.Default.Get("pref_zoho_analytics_token", string.Empty);
                TokenInfo currentToken = null;

                if (!string.IsNullOrEmpty(tokenJson))
                {
                    currentToken = JsonConvert.DeserializeObject<TokenInfo>(tokenJson);
                }

                if (currentToken == null ||
                    !currentToken.AccessTokenExpiration.HasValue ||
                    DateTime.Now >= currentToken.AccessTokenExpiration)
                {
                    var refreshToken = "YOUR_REFRESH_TOKEN";
                    currentToken = await GenerateAccessTokenFromRefreshToken(refreshToken);
                }

                if (currentToken != null)
                {
                    _accessToken = currentToken.AccessToken;
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Generate access token from refresh token
        /// </summary>
        public async Task<TokenInfo> GenerateAccessTokenFromRefreshToken(string refreshToken)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new FormUrlEncodedContent(
                    [
                    new KeyValuePair<string, string>("refresh_token", refreshToken),
                        new KeyValuePair<string, string>("client_id", "YOUR_CLIENT_ID"),
                        new KeyValuePair<string, string>("client_secret", "YOUR_CLIENT_SECRET"),
                        new KeyValuePair<string, string>("grant_type", "refresh_token")
                    ]);

                    var dataResponse = await client.PostAsync(
                        (Environment.GetEnvironmentVariable("JALVEDEX_ZOHO_ACCOUNTS_URL") ?? "https://accounts.zoho.com") + "/oauth/v2/token",
                        content
                    );

                    if (!dataResponse.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    var responseJson = await dataResponse.Content.ReadAsStringAsync();
                    dynamic tokenResponse = JsonConvert.DeserializeObject(responseJson);

                    var newToken = new TokenInfo
                    {
                        AccessToken = tokenResponse.access_token,
                        RefreshToken = refreshToken,
                        AccessTokenExpiration = DateTime.Now.AddSeconds(
                            (int)tokenResponse.expires_in)
                    };

                    Preferences.Default.Set(
                        "pref_zoho_analytics_token",
                        JsonConvert.SerializeObject(newToken)
                    );
                    return newToken;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region Upload
        /// <summary>
        /// Upload analytics data to view
        /// </summary>
        public async Task UploadAnalyticsAsync()
        {
            try
            {
                if (!_settingService.DataPrivacyStatus)
                {
                    return;
                }

                var uploadIntervalMinutes = GlobalUtility.GetAnalyticsTimer("timerAnalytics") ?? 10080;

                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    LogHandler.LogInfo("Please connect to the internet and try again.");
                    return;
                }

                // Remove the stored date if it cannot be read as a string
                if (Preferences.Default.ContainsKey("pref_zoho_analytics_date"))
                {
                    try
                    {
                        Preferences.Default.Get("pref_zoho_analytics_date", string.Empty);
                    }
                    catch
                    {
                        Preferences.Default.Remove("pref_zoho_analytics_date");
                    }
                }

                var lastSentDateString = Preferences.Default.Get(
                    "pref_zoho_analytics_date", string.Empty);

                // Parse existing date or set lastSentDate to MinValue to force upload
                DateTime lastSentDate = DateTime.TryParse(lastSentDateString, out DateTime parsedDate)
                    ? parsedDate
                    : DateTime.MinValue;

                DateTime now = DateTime.Now;

                // Check whether the configured interval (in minutes) has passed since the last upload, or if it's never been sent before
                bool shouldUpload = false;
                if (lastSentDate == DateTime.MinValue)
                {
                    shouldUpload = true;
                }
                else
                {
                    var totalMinutesSinceLastUpload = (now - lastSentDate).TotalMinutes;

                    if (totalMinutesSinceLastUpload >= uploadIntervalMinutes)
                    {
                        shouldUpload = true;
                    }
                }

                if (!shouldUpload)
                {
                    return;
                }

                if (!await ValidateAccessToken())
                {
                    return;
                }

                var reportStartDate = lastSentDate == DateTime.MinValue ? now : lastSentDate;
                var reportEndDate = now;

                string anonymousId = GetMachineCodeForMac();

                // Check if this is the first install report
                bool isFirstInstallReport = !Preferences.Default.Get("pref_zoho_first_report", false);

                // Stored install date Check
                var storedInstallDateString = Preferences.Default.Get("pref_app_install_date", string.Empty);
                DateTime installDate;

                if (string.IsNullOrEmpty(storedInstallDateString))
                {
                    installDate = now;
                    Preferences.Default.Set("pref_app_install_date", now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else
                {
                    installDate = DateTime.TryParse(storedInstallDateString, out DateTime parsedInstallDate)
                        ? parsedInstallDate
                        : now;
                }

                var osVersion = Environment.OSVersion.Version;
                double osVersionNumber = double.Parse($"{osVersion.Major}.{osVersion.Minor}", CultureInfo.InvariantCulture);

                AnalyticsData.ReportStartDate = reportStartDate;
                AnalyticsData.ReportEndDate = reportEndDate;
                AnalyticsData.AnonymousId = anonymousId;
#if IOS || MACCATALYST
                AnalyticsData.AppId = NSBundle.MainBundle.BundleIdentifier;
#else
                AnalyticsData.AppId = AppInfo.PackageName;
#endif
                AnalyticsData.AppVersion = "1.0.0.10";
                AnalyticsData.DaysSinceLastUpload = lastSentDate == DateTime.MinValue ?
                    0 : (int)(now - lastSentDate).TotalDays;
                AnalyticsData.IsFirstInstallReport = isFirstInstallReport;
                AnalyticsData.InstallDate = installDate;
                AnalyticsData.OsInfo.OsName = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
                AnalyticsData.OsInfo.OsVersion = osVersion.ToString();

                var analyticsFormData = new Dictionary<string, object>
                {
                    { "anonymousId", AnalyticsData.AnonymousId },
                    { "appId", AnalyticsData.AppId },
                    { "appVersion", AnalyticsData.AppVersion },
                    { "reportStartDate", reportStartDate.ToString("yyyy-MM-dd HH:mm:ss") },
                    { "reportEndDate", reportEndDate.ToString("yyyy-MM-dd HH:mm:ss") },
                    { "daysSinceLastUpload", AnalyticsData.DaysSinceLastUpload.ToString() },
                    { "appLaunchesSinceLastUpload", AnalyticsData.AppLaunchesSinceLastUpload },
                    { "isFirstInstallReport", AnalyticsData.IsFirstInstallReport },
                    { "installDate", installDate.ToString("yyyy-MM-dd HH:mm:ss") },

                    // OS Info
                    { "osInfo.osName", AnalyticsData.OsInfo.OsName },
                    { "osInfo.osVersion", osVersionNumber },

                    // Usage Stats
                    { "usageStats.labelSessions", AnalyticsData.UsageStats.LabelSessions },
                    { "usageStats.totalLabelsCreated", AnalyticsData.UsageStats.TotalLabelsCreated },
                    { "usageStats.totalLabelsPrinted", AnalyticsData.UsageStats.TotalLabelsPrinted },
                    { "usageStats.templatesUsed", AnalyticsData.UsageStats.TemplatesUsed },

                    // Object Counts
                    { "objectCounts.textObjects", AnalyticsData.ObjectCounts.TextObjects },
                    { "objectCounts.barcodeObjects", AnalyticsData.ObjectCounts.BarcodeObjects },
                    { "objectCounts.addressObjects", AnalyticsData.ObjectCounts.AddressObjects },
                    { "objectCounts.imageObjects", AnalyticsData.ObjectCounts.ImageObjects },
                    { "objectCounts.shapeObjects", AnalyticsData.ObjectCounts.ShapeObjects },
                    { "objectCounts.counterObjects", AnalyticsData.ObjectCounts.CounterObjects },
                    { "objectCounts.dateObjects", AnalyticsData.ObjectCounts.DateObjects },

                    // Barcode Types
                    { "barcodeTypes.code128", AnalyticsData.BarcodeTypes.Code128 },
                    { "barcodeTypes.code39", AnalyticsData.BarcodeTypes.Code39 },
                    { "barcodeTypes.qrCode", AnalyticsData.BarcodeTypes.QrCode },
                    { "barcodeTypes.ean13", AnalyticsData.BarcodeTypes.Ean13 },
                    { "barcodeTypes.upcA", AnalyticsData.BarcodeTypes.UpcA },

                    // Data Import
                    { "dataImport.csvImported", AnalyticsData.DataImport.CsvImported },
                    { "dataImport.excelImported", AnalyticsData.DataImport.ExcelImported },
                    { "dataImport.addressesImported", AnalyticsData.DataImport.AddressesImported },
                    { "dataImport.columnMappingUsed", AnalyticsData.DataImport.ColumnMappingUsed },

                    // Feature Usage
                    { "featureUsage.letterSpacingUsed", AnalyticsData.FeatureUsage.LetterSpacingUsed },
                    { "featureUsage.batchPrintingUsed", AnalyticsData.FeatureUsage.BatchPrintingUsed },
                    { "featureUsage.templateCreated", AnalyticsData.FeatureUsage.TemplateCreated },
                    { "featureUsage.dataSourceUsed", AnalyticsData.FeatureUsage.DataSourceUsed },
                    { "featureUsage.autoFitUsed", AnalyticsData.FeatureUsage.AutoFitUsed },
                    { "featureUsage.searchBarUsed", AnalyticsData.FeatureUsage.SearchBarUsed },

                    // Template Actions
                    { "templateActions.templatesCreated", AnalyticsData.TemplateActions.TemplatesCreated },
                    { "templateActions.templatesShared", AnalyticsData.TemplateActions.TemplatesShared },
                    { "templateActions.templateImageUploaded", AnalyticsData.TemplateActions.TemplateImageUploaded },

                    // Address Features
                    { "addressFeatures.batchAddressLabels", AnalyticsData.AddressFeatures.BatchAddressLabels },
                };

                var columnsData = new Dictionary<string, object>
                {
                    { "columns", analyticsFormData }
                };

                var jsonString = JsonConvert.SerializeObject(columnsData);
                var formParameters = new List<KeyValuePair<string, string>>
                {
                    new("CONFIG", jsonString)
                };

                var apiUrl = (Environment.GetEnvironmentVariable("JALVEDEX_ZOHO_ANALYTICS_URL") ?? "https://analyticsapi.zoho.com") + "/restapi/v2/workspaces/YOUR_WORKSPACE_ID/views/YOUR_VIEW_ID/rows";

                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
                {
                    Content = new FormUrlEncodedContent(formParameters)
                };

                request.Headers.Add("Authorization", "Zoho-oauthtoken " + _accessToken);
                request.Headers.Add("ZANALYTICS-ORGID", "YOUR_ORG_ID");

                // The counts this upload sends, so that those made while it is under way are kept
                var sentData = JObject.FromObject(AnalyticsData);
                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    LogHandler.LogInfo("Analytics data uploaded successfully: " + responseContent);
                    Preferences.Default.Set("pref_zoho_analytics_date", now.ToString("yyyy-MM-dd HH:mm:ss"));

                    if (isFirstInstallReport)
                    {
                        Preferences.Default.Set("pref_zoho_first_report", true);
                    }

                    var unsentData = JObject.FromObject(AnalyticsData);
                    foreach (var count in unsentData.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.Integer))
                        count.Value = count.Value<int>() - sentData.SelectToken(count.Path)!.Value<int>();
                    AnalyticsData = unsentData.ToObject<ZohoAnalyticsModel>()!;
                    SyncToStorage();
                }
                else
                {
                    LogHandler.LogInfo($"Analytics data upload error: {response.StatusCode} - {responseContent}");
                }
            }
            catch (Exception)
            {
                return;
            }
        }
        #endregion

        #region Sync to storage
        /// <summary>
        /// Sync current analytics data to storage
        /// </summary>
        public void SyncToStorage()
        {
            try
            {
                var analyticsJson = JsonConvert.SerializeObject(AnalyticsData);
                Preferences.Default.Set("pref_zoho_analytics_data", analyticsJson);
            }
            catch (Exception)
            {
                // Silently fail - analytics shouldn't crash the app
            }
        }
        #endregion

        #region Get MachineCode for Windows & Mac OS
        /// <summary>
        /// Get machine code for windows
        /// </summary>
        public string GetMachineCodeForWin()
        {
            return string.Empty;
        }

        /// <summary>
        /// Get machine code for mac
        /// </summary>
        public static string GetMachineCodeForMac()
        {
            try
            {
                var deviceIdentifier =
                $"{Microsoft.Maui.Devices.DeviceInfo.Current.Manufacturer}-{Microsoft.Maui.Devices.DeviceInfo.Current.Model}" +
                $"-{Microsoft.Maui.Devices.DeviceInfo.Current.Platform}-{Microsoft.Maui.Devices.DeviceInfo.Current.VersionString}" +
                $"-{Microsoft.Maui.Devices.DeviceInfo.Current.Name}";

                using (var sha256 = SHA256.Create())
                {
                    var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(deviceIdentifier));
                    return Convert.ToBase64String(hashBytes);
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;
            _analyticsTimer?.Dispose();
            _httpClient?.Dispose();
        }
        #endregion
    }
}
