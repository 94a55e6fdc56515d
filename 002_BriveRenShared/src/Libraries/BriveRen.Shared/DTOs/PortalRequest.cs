namespace BriveRen.Shared.DTOs;

/// <summary>
/// License key whose subscription portal is requested.
/// </summary>
public class PortalRequest
{
    public string LicenseKey { get; set; } = string.Empty;
}
