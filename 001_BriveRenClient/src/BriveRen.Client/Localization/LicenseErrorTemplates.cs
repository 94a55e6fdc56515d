namespace BriveRen.Client.Localization;

/// <summary>Format strings of license error messages.</summary>
public static class LicenseErrorTemplates
{
    public const string CheckLicenseFailed = "License check failed: {0}";
}
