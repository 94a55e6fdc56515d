namespace BriveRen.Client.Models;

/// <summary>Result of a license activation or validation attempt.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Listed first, so default(LicenseStatus) reads as Unknown.
    /// </summary>
    Unknown,
    Valid,
    Invalid,
    Expired,
    NotActivated,
    Deactivated,
    SessionLost
}
