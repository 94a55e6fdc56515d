using System;

namespace BriveRen.Shared.DTOs;

public class SubscriptionLookupResponse
{
    private bool _success;
    private string _provider = "";
    private string? _portalUrl;
    private string? _status;
    private string? _planName;
    private DateTime? _expiresAt;
    private string? _message;

    public bool Success { get => _success; set => _success = value; }
    public string Provider { get => _provider; set => _provider = value; }
    public string? PortalUrl { get => _portalUrl; set => _portalUrl = value; }
    public string? Status { get => _status; set => _status = value; }
    public string? PlanName { get => _planName; set => _planName = value; }
    public DateTime? ExpiresAt { get => _expiresAt; set => _expiresAt = value; }
    public string? Message { get => _message; set => _message = value; }
}
