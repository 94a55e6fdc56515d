/*
 * Data classes for a periodic usage report: the report period and install dates, app and OS
 * identity, and counters grouped by area. TokenInfo holds an access and refresh token pair. The
 * enums name single counters in each area and line up with the properties of UsageStats,
 * DataImport, FeatureUsage and TemplateActions; for example, LabelCreated matches
 * TotalLabelsCreated.
 */
namespace JalveDex.Models;

/// <summary>
/// Usage counters and report fields uploaded by ZohoAnalyticsService
/// </summary>
public class ZohoAnalyticsModel
{
    public DateTime ReportStartDate { get; set; }
    public DateTime ReportEndDate { get; set; }
    public DateTime InstallDate { get; set; }
    public string AnonymousId { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public int DaysSinceLastUpload { get; set; }
    public int AppLaunchesSinceLastUpload { get; set; }
    public bool IsFirstInstallReport { get; set; }
    /// <summary>
    /// Every nested group starts as a new instance, so its counters can be incremented without null
    /// checks.
    /// </summary>
    public OsInfo OsInfo { get; set; } = new();
    public ObjectCounts ObjectCounts { get; set; } = new();
    public BarcodeTypes BarcodeTypes { get; set; } = new();
    public UsageStats UsageStats { get; set; } = new();
    public DataImport DataImport { get; set; } = new();
    public FeatureUsage FeatureUsage { get; set; } = new();
    public TemplateActions TemplateActions { get; set; } = new();
    public AddressFeatures AddressFeatures { get; set; } = new();
}

public class OsInfo
{
    public string OsName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
}

public class ObjectCounts
{
    public int TextObjects { get; set; }
    public int BarcodeObjects { get; set; }
    public int AddressObjects { get; set; }
    public int ImageObjects { get; set; }
    public int ShapeObjects { get; set; }
    public int CounterObjects { get; set; }
    public int DateObjects { get; set; }
}

/// <summary>
/// Only five symbologies are counted here, against fourteen members in BarcodeType.
/// </summary>
public class BarcodeTypes
{
    public int Code128 { get; set; }
    public int Code39 { get; set; }
    public int QrCode { get; set; }
    public int Ean13 { get; set; }
    public int UpcA { get; set; }
}

public class UsageStats
{
    public int TotalLabelsCreated { get; set; }
    public int TotalLabelsPrinted { get; set; }
    public int LabelSessions { get; set; }
    public int TemplatesUsed { get; set; }
}

public class DataImport
{
    public int CsvImported { get; set; }
    public int ExcelImported { get; set; }
    public int AddressesImported { get; set; }
    public int ColumnMappingUsed { get; set; }
}

public class FeatureUsage
{
    public int LetterSpacingUsed { get; set; }
    public int BatchPrintingUsed { get; set; }
    public int TemplateCreated { get; set; }
    public int DataSourceUsed { get; set; }
    public int AutoFitUsed { get; set; }
    public int SearchBarUsed { get; set; }
}

public class TemplateActions
{
    public int TemplatesCreated { get; set; }
    public int TemplatesShared { get; set; }
    public int TemplateImageUploaded { get; set; }
}

public class AddressFeatures
{
    public int BatchAddressLabels { get; set; }
}

public class TokenInfo
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    /// <summary>
    /// This is null when no expiry time is stored.
    /// </summary>
    public DateTime? AccessTokenExpiration { get; set; }
}

public enum UsageStatsType
{
    LabelCreated,
    LabelPrinted,
    LabelSession,
    TemplatesUsed
}

public enum DataImportType
{
    CsvImported,
    ExcelImported,
    AddressesImported,
    ColumnMappingUsed
}

public enum FeatureUsageType
{
    LetterSpacing,
    BatchPrinting,
    TemplateCreated,
    DataSourceUsed,
    AutoFit,
    SearchBar
}

public enum TemplateActionType
{
    TemplatesCreated,
    TemplatesShared,
    TemplateImageUploaded
}
