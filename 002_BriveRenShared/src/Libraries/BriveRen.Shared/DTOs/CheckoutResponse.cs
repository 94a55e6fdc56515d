/*
 * Checkout reply carrying the page URL and the session id.
 */
namespace BriveRen.Shared.DTOs;

public class CheckoutResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? SessionId { get; set; }
}
