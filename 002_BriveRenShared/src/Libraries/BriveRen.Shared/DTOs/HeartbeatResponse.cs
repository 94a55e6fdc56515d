/*
 * Success false makes the heartbeat service raise LicenseLost with Message.
 */
namespace BriveRen.Shared.DTOs;

public class HeartbeatResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
