/*
 * Payload of a portal link token: customer identity plus issue and expiry times.
 */
namespace BriveRen.Shared.DTOs;

public class PortalLinkTokenPayload
{
    public int CustomerId { get; set; }
    public string CustomerEmail { get; set; } = string.Empty;
    public string StripeCustomerId { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}
