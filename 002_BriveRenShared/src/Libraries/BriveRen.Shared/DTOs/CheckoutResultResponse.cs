/*
 * Checkout status, with a Pending flag beside Success, plus the license key.
 */
namespace BriveRen.Shared.DTOs;

public class CheckoutResultResponse
{
    public bool Success { get; set; }
    public bool Pending { get; set; }
    public string? Message { get; set; }
    public string? LicenseKey { get; set; }
}
