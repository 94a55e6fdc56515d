using BriveRen.Shared.Enums;

namespace BriveRen.Shared.DTOs;

/// <summary>
/// Server reply to an activation, including the SessionToken that heartbeats and releases send
/// back.
/// </summary>
public class ActivationResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? LicenseKey { get; set; }
    public LicenseType LicenseType { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? ActivationExpiresAt { get; set; }
    public List<string> Features { get; set; } = new List<string>();
    public bool IsHidden { get; set; }
    public string? SessionToken { get; set; }
}
