/*
 * Fields match the parameters of ILicenseManager.CreateCheckoutAsync; email and name are optional.
 */
namespace BriveRen.Shared.DTOs;

public class CheckoutRequest
{
    public string ProductCode { get; set; } = string.Empty;
    public string StripePriceId { get; set; } = string.Empty;
    public string? CustomerEmail { get; set; }
    public string? CustomerName { get; set; }
}
