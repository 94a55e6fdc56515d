/*
 * Keeps the app's license state in step with an injected license manager. Both validation entry
 * points go through ValidateWithServerAsync, which uses the stored key when none is given and maps
 * the manager's license to a result; the state properties are then set before the events fire.
 * Validation and serial activation turn exceptions into failure results, while plain activation
 * and deactivation let them through. Deactivation re-validates with the key captured beforehand
 * and invalidates the held license only on a revoked result.
 */
using BriveRen.Client;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using System.Security.Cryptography;
using BriveRen.Client.Models;
using JalveDex.Core;

namespace JalveDex.Services
{
    public class LicenseService : ILicenseService
    {
        private ILicenseManager _licenseClient;
        public event EventHandler<LicenseInfo>? LicenseChanged;
        public event EventHandler<LicenseValidationResult>? ValidationCompleted;

        public LicenseInfo CurrentLicense { get; private set; } = new LicenseInfo();
        public LicenseValidationResult LastValidationResult { get; private set; } = new LicenseValidationResult();

        public bool HasValidLicense => CurrentLicense.IsValid;

        public LicenseService(ILicenseManager licenseClient)
        {
            _licenseClient = licenseClient;
        }

        public async Task<LicenseValidationResult> ValidateLicenseAsRetryAsync(string? licenseKey = null)
        {
            try
            {
                var result = await ValidateWithServerAsync(licenseKey);
                LastValidationResult = result;
                CurrentLicense = result.License ?? CurrentLicense;

                LicenseChanged?.Invoke(this, CurrentLicense);
                ValidationCompleted?.Invoke(this, result);

                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the manager becomes a LocalError result with the held
                // license; CurrentLicense is kept and LicenseChanged is not raised.
                var errorResult = new LicenseValidationResult
                {
                    IsValid = false,
                    HasError = true,
                    ErrorMessage = ex.Message,
                    ValidationType = LicenseValidationType.LocalError,
                    License = CurrentLicense
                };

                LastValidationResult = errorResult;
                ValidationCompleted?.Invoke(this, errorResult);

                return errorResult;
            }
        }

        public async Task<LicenseValidationResult> ValidateLicenseAsync(string? licenseKey = null)
        {
            try
            {
                var result = await ValidateWithServerAsync(licenseKey);

                LastValidationResult = result;
                CurrentLicense = result.License ?? CurrentLicense;

                LicenseChanged?.Invoke(this, CurrentLicense);
                ValidationCompleted?.Invoke(this, result);

                return result;
            }
            catch (Exception ex)
            {
                var errorResult = new LicenseValidationResult
                {
                    IsValid = false,
                    HasError = true,
                    ErrorMessage = ex.Message,
                    ValidationType = LicenseValidationType.LocalError,
                    License = CurrentLicense
                };

                LastValidationResult = errorResult;
                ValidationCompleted?.Invoke(this, errorResult);

                return errorResult;
            }
        }

        public async Task<ActivationResult> ActivateLicenseAsync(string licenseKey)
        {
            // Unlike ActivateBySerialKey, exceptions reach the caller here, and the held state is
            // not refreshed until a validation runs.
            ActivationResult result = await _licenseClient.ActivateAsync(licenseKey);
            return result;
        }

        public async Task<bool> DeactivateLicense()
        {
            // Read before deactivating, so the follow-up check uses the key that was active at
            // that point rather than whatever is stored afterwards; a null key makes
            // ValidateWithServerAsync look up the stored license again.
            var licenseKey = _licenseClient.GetLocalLicense()?.LicenseKey;
            bool success = (await _licenseClient.DeactivateAsync()).Success;
            if (success)
            {
                var revokedResult = await ValidateWithServerAsync(licenseKey);
                // ValidateWithServerAsync labels every invalid response Revoked, so any invalid
                // answer after deactivation marks the held license invalid in place.
                if (revokedResult.ValidationType == LicenseValidationType.Revoked)
                {
                    CurrentLicense.IsValid = false;
                    LicenseChanged?.Invoke(this, CurrentLicense);
                    LastValidationResult = revokedResult;
                    ValidationCompleted?.Invoke(this, revokedResult);
                }
            }
            return success;
        }

        public Task<LicenseInfo> GetLocalLicense()
        {
            // A missing local license yields an empty LicenseInfo instead of null, wrapped in an
            // already completed task.
            LicenseInfo result = _licenseClient.GetLocalLicense() ?? new LicenseInfo();
            return Task.FromResult(result);
        }

        public async Task<ActivationResult> ActivateBySerialKey(string serialKey)
        {
            try
            {
                return await _licenseClient.ActivateBySerialAsync(serialKey, "JalveDex Printer");
            }
            catch (Exception ex)
            {
                // Failures come back as an unsuccessful result carrying the exception message
                // instead of throwing.
                return new ActivationResult { Success = false, Message = ex.Message };
            }
        }

        public async Task<bool> ValidateAsync(string licenseKey)
        {
            // Goes through the full validation path, so state and events are updated too; an
            // exception yields false through the LocalError result.
            return (await ValidateLicenseAsync(licenseKey)).IsValid;
        }

        /// <summary>
        /// Checks the given or the stored license key with the license server
        /// </summary>
        private async Task<LicenseValidationResult> ValidateWithServerAsync(string? licenseKey)
        {
            // A null or empty argument falls back to the stored license's key; for example,
            // ValidateAsync("") checks the stored key.
            var key = string.IsNullOrEmpty(licenseKey) ? _licenseClient.GetLocalLicense()?.LicenseKey : licenseKey;
            var license = await _licenseClient.ValidateAsync(key!);
            // Only two outcomes are produced: IsValid true gives Valid and anything else gives
            // Revoked; HasError is not set here, even for invalid licenses.
            return new LicenseValidationResult
            {
                IsValid = license.IsValid,
                ValidationType = license.IsValid ? LicenseValidationType.Valid : LicenseValidationType.Revoked,
                License = license
            };
        }
    }
}
