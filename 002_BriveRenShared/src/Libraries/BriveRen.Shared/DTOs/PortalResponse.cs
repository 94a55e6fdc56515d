namespace BriveRen.Shared.DTOs;

/// <summary>
/// Portal reply whose PortalUrl is the page to open.
/// </summary>
public class PortalResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? PortalUrl { get; set; }
}
