/*
 * Record of the license saved on this device; FileLicenseStorage serializes it to JSON and
 * encrypts it with a key derived from this machine's code.
 */
using BriveRen.Shared.Enums;

namespace BriveRen.Client.Storage;

/// <summary>License data kept on this device.</summary>
public class StoredLicenseData
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public LicenseType LicenseType { get; set; }
    public List<string> Features { get; set; } = new List<string>();
    /// <summary>
    /// Unlike ExpiresAt, this is not nullable, so an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? ActivationExpiresAt { get; set; }
    public bool IsHidden { get; set; }
    public string? Signature { get; set; }
}
