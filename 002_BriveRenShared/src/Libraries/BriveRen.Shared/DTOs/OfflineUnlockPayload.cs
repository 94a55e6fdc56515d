using BriveRen.Shared.Enums;

namespace BriveRen.Shared.DTOs;

/// <summary>
/// Unlock code contents: the key and machine it is bound to, plus the license terms, which mirror
/// LicenseInfo without ActivationExpiresAt.
/// </summary>
public class OfflineUnlockPayload
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public LicenseType LicenseType { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public List<string> Features { get; set; } = new List<string>();
    public bool IsHidden { get; set; }
}
