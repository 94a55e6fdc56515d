/*
 * Result of a subscription lookup: a success flag, the provider name, and optional portal URL,
 * status, plan name, expiry and message.
 */
namespace BriveRen.Shared.DTOs;

public class SubscriptionLookupResponse
{
    public bool Success { get; set; }
    public string Provider { get; set; } = "";
    public string? PortalUrl { get; set; }
    public string? Status { get; set; }
    public string? PlanName { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Message { get; set; }
}
