/*
 * Plan listing result: a success flag, an optional message, and a Plans list that starts empty
 * rather than null.
 */
namespace BriveRen.Shared.DTOs;

public class ZohoPlanListResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<ZohoPlanInfo> Plans { get; set; } = new List<ZohoPlanInfo>();
}
