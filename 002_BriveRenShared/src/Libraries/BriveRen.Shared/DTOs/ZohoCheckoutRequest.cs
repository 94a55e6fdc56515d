/*
 * Request to start a checkout, naming product and plan codes and the customer's email, with an
 * optional customer name.
 */
namespace BriveRen.Shared.DTOs;

public class ZohoCheckoutRequest
{
    public string ProductCode { get; set; } = string.Empty;
    public string PlanCode { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string? CustomerName { get; set; }
}
