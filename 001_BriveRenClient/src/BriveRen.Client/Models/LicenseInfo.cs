/*
 * Client-side view of one license, returned by ValidateAsync and carried in
 * ActivationResult.License.
 */
using BriveRen.Shared.Enums;

namespace BriveRen.Client.Models;

/// <summary>A license as known to this device.</summary>
public class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;
    /// <summary>
    /// When never set, this is Subscription, the first LicenseType value.
    /// </summary>
    public LicenseType LicenseType { get; set; }
    public bool IsValid { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? ActivationExpiresAt { get; set; }
    public List<string> Features { get; set; } = new List<string>();
    public bool IsHidden { get; set; }
    public string? MachineCode { get; set; }
}
