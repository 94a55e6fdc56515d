namespace BriveRen.Shared.DTOs;

/// <summary>
/// Prices defaults to an empty list, not null.
/// </summary>
public class PriceListResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<StripePriceInfo> Prices { get; set; } = new List<StripePriceInfo>();
}
