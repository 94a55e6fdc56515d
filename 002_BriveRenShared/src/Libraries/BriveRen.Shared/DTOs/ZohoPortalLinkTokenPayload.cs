/*
 * Payload sealed into a portal link token by the codec, carrying customer identifiers plus issue
 * and expiry times; the codec itself never compares ExpiresAt with the clock.
 */
namespace BriveRen.Shared.DTOs;

public class ZohoPortalLinkTokenPayload
{
    public int CustomerId { get; set; }
    public string CustomerEmail { get; set; } = string.Empty;
    public string ZohoCustomerId { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}
