using BriveRen.Client.Models;

namespace JalveDex.Services
{
    /// <summary>
    /// Outcome of checking the license with the license server
    /// </summary>
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public bool HasError { get; set; }
        public string? ErrorMessage { get; set; }
        public LicenseValidationType ValidationType { get; set; }
        public LicenseInfo? License { get; set; }
    }

    public enum LicenseValidationType
    {
        Valid,
        Revoked, // the server does not accept the license on this device
        LocalError
    }
}
