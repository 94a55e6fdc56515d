namespace BriveRen.Shared.DTOs;

/// <summary>
/// Sent by HeartbeatBackgroundService.StopAsync with the same values as the heartbeats.
/// </summary>
public class ReleaseRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public string? SessionToken { get; set; }
}
