/*
 * Holds the app's license state and refreshes it from a license client created here against a
 * fixed server endpoint. Validation writes LastValidationResult and CurrentLicense and only
 * afterwards raises LicenseChanged and ValidationCompleted, so handlers see the new values.
 * Validation exceptions become LocalError results, while activation, deactivation and the local
 * lookup pass client exceptions to the caller. Once deactivated, the license is validated again
 * and the held license is marked invalid only if the outcome is revoked.
 */
using BriveRen.Client;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using System.Security.Cryptography;
using JalveDex.Helpers;
using BriveRen.Client.Models;
using BriveRen.Client.Enums;
using JalveDex.Core;
using BriveRen.Client.Interfaces;
using JalveDex.ViewModels.Popups;
using BriveRen.Client.Crypto;
using JalveDex.Interface.Base;

namespace JalveDex.Services
{
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Instantiated in the constructor with the injected storage, crypto and key-loading
        /// services, so the endpoint is fixed for every instance.
        /// </summary>
        private ILicenseClient _licenseClient;
        private readonly ISettingDataService _settingDataService;
        public event EventHandler<LicenseInfo>? LicenseChanged;
        public event EventHandler<LicenseValidationResult>? ValidationCompleted;

        /// <summary>
        /// Starts as an empty license; only a validation result with a license replaces it, and
        /// deactivation modifies it directly.
        /// </summary>
        public LicenseInfo CurrentLicense { get; private set; } = new LicenseInfo();
        public LicenseValidationResult LastValidationResult { get; private set; } = new LicenseValidationResult();

        public bool HasValidLicense => CurrentLicense.IsValid;

        public LicenseService(ILicenseCryptoProvider cryptoProvider, IUserSettingRespository userSettingRespository, IPublicKeyLoader publicKeyLoader, ISettingDataService settingDataService)
        {
            _licenseClient = new LicenseClient("https://license-api.example/mvp1/license", userSettingRespository,
                                                cryptoProvider, publicKeyLoader);

            _settingDataService = settingDataService;
        }

        public async Task<LicenseValidationResult> ValidateLicenseAsRetryAsync(string? licenseKey = null)
        {
            try
            {
                var result = await _licenseClient.ValidateLicenseAsRetryAsync(productName: "JalveDex Printer");
                LastValidationResult = result;
                // Keeps the previous license when the result does not include one.
                CurrentLicense = result.License ?? CurrentLicense;

                // Fires after both properties are updated on every successful validation, whether
                // or not the license actually changed.
                LicenseChanged?.Invoke(this, CurrentLicense);
                ValidationCompleted?.Invoke(this, result);

                return result;
            }
            catch (Exception ex)
            {
                // Any failure is reported as a LocalError result holding the current license;
                // LicenseChanged stays silent because CurrentLicense is unchanged.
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
                var result = await _licenseClient.ValidateLicenseAsync(productName: "JalveDex Printer");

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

        public async Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey)
        {
            // The activation result is returned untouched: CurrentLicense and the events wait for
            // a later validation, and exceptions propagate.
            LicenseActivationResult result = await _licenseClient.ActivateLicenseAsync(licenseKey);
            return result;
        }

        public async Task<bool> DeactivateLicense()
        {
            bool success = await _licenseClient.DeactivateLicenseAsync();


            if (success)
            {
                // Reached only when deactivation succeeds; errors from this validation are not
                // caught here.
                var revokedResult = await _licenseClient.ValidateLicenseAsync(productName: "JalveDex Printer");
                if (revokedResult.ValidationType == LicenseValidationType.Revoked)
                {
                    // Clears the flag on the shared instance; any outcome other than Revoked
                    // leaves everything as it was, and true is returned either way.
                    CurrentLicense.IsValid = false;
                    LicenseChanged?.Invoke(this, CurrentLicense);
                    LastValidationResult = revokedResult;
                    ValidationCompleted?.Invoke(this, revokedResult);
                }
            }
            return success;
        }

        public async Task<(bool, LicenseInfo)> GetLocalLicenseAsync()
        {
            // Reads only stored data, leaving CurrentLicense and events untouched; the flag is
            // simply result.IsValid.
            LicenseInfo result = await _licenseClient.GetLocalLicenseInfoAsync();
            return (result.IsValid, result);
        }
    }
}
