namespace BriveRen.Client.Models;

/// <summary>Settings for <see cref="LicenseManager"/> and the sign-in provider.</summary>
public class LicenseManagerOptions
{
    /// <summary>Base URL of the license server.</summary>
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>Product code used for auto-activation, prices, Zoho plans and checkout.</summary>
    public string AppId { get; set; } = string.Empty;

    public string? OfflineUnlockKey { get; set; }
    public string? HmacKey { get; set; }

    /// <summary>Folder of the license file; defaults to the user's local app-data folder.</summary>
    public string? StorageDirectory { get; set; }

    public string? B2CClientId { get; set; }
    public string? B2CAuthority { get; set; }
    public string[]? B2CScopes { get; set; }
    public string? B2CRedirectUri { get; set; }
}
