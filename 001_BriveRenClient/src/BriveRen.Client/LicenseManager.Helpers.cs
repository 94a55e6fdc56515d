/*
 * Lets the other parts of LicenseManager get a customer access token and write the local license
 * record. GetAccessTokenAsync tries silent sign-in first and falls back to interactive sign-in.
 * Activation and validation responses both pass through StoreLicense. StoreLicense stamps the
 * record, signs it with ComputeSignature and hands it to the storage.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using BriveRen.Client.Storage;
using BriveRen.Shared.DTOs;
using BriveRen.Shared.Enums;

namespace BriveRen.Client;

/// <summary>
/// Private helpers the other parts call: customer token, local license store and its signature.
/// </summary>
public partial class LicenseManager : ILicenseManager, IDisposable
{
    private async Task<string> GetAccessTokenAsync()
    {
        // With no sign-in provider, no token can be had, so this throws instead of returning null.
        if (authProvider is null)
            throw new InvalidOperationException("Microsoft auth is not configured.");

        // Interactive sign-in runs only when the silent attempt yields null. A null from both
        // counts as a cancelled sign-in.
        return await authProvider.AcquireTokenSilentAsync()
            ?? await authProvider.AcquireTokenInteractiveAsync()
            ?? throw new InvalidOperationException("Customer sign-in was cancelled.");
    }

    private void SaveLocalLicense(string licenseKey, string machineCode, ActivationResponse response)
        => StoreLicense(licenseKey, machineCode, response.LicenseType, response.Features, response.ExpiresAt, response.ActivationExpiresAt, response.IsHidden);

    /// <summary>
    /// Maps the same fields as SaveLocalLicense, so storing a validation result also resets
    /// ActivatedAt to the current time.
    /// </summary>
    private void PersistLocalLicense(string licenseKey, string machineCode, ValidationResponse response)
        => StoreLicense(licenseKey, machineCode, response.LicenseType, response.Features, response.ExpiresAt, response.ActivationExpiresAt, response.IsHidden);

    private void StoreLicense(string licenseKey, string machineCode, LicenseType licenseType, List<string> features,
        DateTime? expiresAt, DateTime? activationExpiresAt, bool isHidden)
    {
        var storedData = new StoredLicenseData
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode,
            LicenseType = licenseType,
            Features = features,
            ActivatedAt = DateTime.UtcNow,
            ExpiresAt = expiresAt,
            ActivationExpiresAt = activationExpiresAt,
            IsHidden = isHidden
        };
        // The signature is computed last so it covers every field set above. Signature itself is
        // not part of the signed text.
        storedData.Signature = ComputeSignature(storedData);
        licenseStorage.Save(storedData);
    }

    /// <summary>HMAC-SHA256 of the stored fields with <see cref="Models.LicenseManagerOptions.HmacKey"/>; null without a key.</summary>
    private string? ComputeSignature(StoredLicenseData data)
    {
        // Without an HMAC key the record is saved with a null signature.
        if (string.IsNullOrEmpty(managerOptions.HmacKey))
            return null;

        // Fields are joined with "|", features with "," and dates in round-trip "O" format. A null
        // date becomes an empty segment. Any change to the order or format changes every
        // signature.
        var text = string.Join("|", data.LicenseKey, data.MachineCode, data.LicenseType, string.Join(",", data.Features),
            data.ActivatedAt.ToString("O"), data.ExpiresAt?.ToString("O"), data.ActivationExpiresAt?.ToString("O"), data.IsHidden);
        // The 32-byte HMAC is returned as a 44-character Base64 string.
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(managerOptions.HmacKey), Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Errors are only written to the trace listeners; nothing is thrown.
    /// </summary>
    private void OnLicenseError(string message) => Trace.TraceError(message);
}
