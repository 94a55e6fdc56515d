/*
 * Outcome of a license validation: validity, license type, license and activation expiry times,
 * enabled feature names, a hidden flag and an optional message.
 */
using BriveRen.Shared.Enums;

namespace BriveRen.Shared.DTOs;

public class ValidationResponse
{
    public bool IsValid { get; set; }
    public LicenseType LicenseType { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? ActivationExpiresAt { get; set; }
    /// <summary>
    /// Features starts as an empty list, so callers can iterate it without a null check unless it
    /// is reassigned.
    /// </summary>
    public List<string> Features { get; set; } = new List<string>();
    public bool IsHidden { get; set; }
    public string? Message { get; set; }
}
