namespace BriveRen.Client.Models;

/// <summary>Outcome of an activation or deactivation.</summary>
public class ActivationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public LicenseInfo? License { get; set; }
    public string? SessionToken { get; set; }
}
