/*
 * Fixed English messages reported on the offline activation path.
 */
namespace BriveRen.Client;

/// <summary>Messages of the offline activation.</summary>
public static class LicenseStrings
{
    /// <summary>
    /// This names the option to set; the short form below leaves it out.
    /// </summary>
    public const string OfflineNotConfigured = "Offline activation is not configured: set LicenseManagerOptions.OfflineUnlockKey.";
    public const string OfflineNotConfiguredShort = "Offline activation is not configured.";
    public const string OfflineCodeInvalid = "The unlock code is invalid or damaged.";
    /// <summary>
    /// Unlike OfflineCodeInvalid, these two say which binding of the code differs: machine or
    /// license key.
    /// </summary>
    public const string OfflineCodeMachineMismatch = "The unlock code was issued for another machine.";
    public const string OfflineCodeKeyMismatch = "The unlock code was issued for another license key.";
    public const string ActivationSuccessOffline = "License activated offline.";
}
