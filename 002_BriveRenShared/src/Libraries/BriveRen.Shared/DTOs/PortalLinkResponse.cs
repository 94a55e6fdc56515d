namespace BriveRen.Shared.DTOs;

/// <summary>
/// Only success and message, with no URL, unlike PortalResponse.
/// </summary>
public class PortalLinkResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
