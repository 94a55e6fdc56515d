using BriveRen.Shared.Enums;

namespace BriveRen.Shared.DTOs;

public class ValidationResponse
{
    private bool _isValid;
    private LicenseType _licenseType;
    private DateTime? _expiresAt;
    private DateTime? _activationExpiresAt;
    private List<string> _features = new List<string>();
    private bool _isHidden;
    private string? _message;

    public bool IsValid { get => _isValid; set => _isValid = value; }
    public LicenseType LicenseType { get => _licenseType; set => _licenseType = value; }
    public DateTime? ExpiresAt { get => _expiresAt; set => _expiresAt = value; }
    public DateTime? ActivationExpiresAt { get => _activationExpiresAt; set => _activationExpiresAt = value; }
    public List<string> Features { get => _features; set => _features = value; }
    public bool IsHidden { get => _isHidden; set => _isHidden = value; }
    public string? Message { get => _message; set => _message = value; }
}
