namespace BriveRen.Client.Models;

/// <summary>Outcome of a full checkout-and-activate subscription flow.</summary>
public class SubscriptionResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? LicenseKey { get; set; }
    public ActivationResult? Activation { get; set; }
}
