/*
 * Defines the license contract the app relies on: validating with or without retry, activating,
 * deactivating, exposing the held license and last validation result, and two events that report
 * license and validation updates.
 */
using BriveRen.Client.Models;

namespace JalveDex.Services
{
    public interface ILicenseService
    {
        Task<LicenseValidationResult> ValidateLicenseAsync(string? licenseKey = null);
        Task<LicenseValidationResult> ValidateLicenseAsRetryAsync(string? licenseKey = null);
        Task<ActivationResult> ActivateLicenseAsync(string licenseKey);
        Task<bool> DeactivateLicense();
        LicenseInfo CurrentLicense { get; }
        LicenseValidationResult LastValidationResult { get; }
        bool HasValidLicense { get; }
        event EventHandler<LicenseInfo> LicenseChanged;
        event EventHandler<LicenseValidationResult> ValidationCompleted;
    }
}
