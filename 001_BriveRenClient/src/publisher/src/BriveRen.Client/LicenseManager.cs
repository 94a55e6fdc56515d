using System.Security.Cryptography;
using BriveRen.Client.Auth;
using BriveRen.Client.Heartbeat;
using BriveRen.Client.Http;
using BriveRen.Client.MachineCode;
using BriveRen.Client.Models;
using BriveRen.Client.Storage;
using BriveRen.Shared;
using BriveRen.Shared.Crypto;
using BriveRen.Shared.DTOs;
using BriveRen.Shared.Enums;

namespace BriveRen.Client;

/// <summary>
/// Main entry point for license management. Emits LicenseLost event when background heartbeat fails (F-CLI-09).
/// </summary>
public partial class LicenseManager : ILicenseManager, IDisposable
{
    private readonly ILicenseApiClient apiClient;
    private readonly IMachineCodeProvider machineCodeProvider;
    private readonly ILicenseStorage licenseStorage;
    private readonly HeartbeatBackgroundService heartbeatService;
    private readonly LicenseManagerOptions managerOptions;
    private readonly ICustomerAuthProvider? authProvider;
    private string? machineCode;

    public event EventHandler<LicenseLostEventArgs>? LicenseLost;

    public LicenseManager(
        ILicenseApiClient apiClient,
        IMachineCodeProvider machineCodeProvider,
        ILicenseStorage storage,
        LicenseManagerOptions options,
        ICustomerAuthProvider? authProvider = null)
    {
        this.apiClient = apiClient;
        this.machineCodeProvider = machineCodeProvider;
        licenseStorage = storage;
        managerOptions = options;
        this.authProvider = authProvider;
        heartbeatService = new HeartbeatBackgroundService(apiClient);
        heartbeatService.LicenseLost += OnHeartbeatLicenseLost;
    }

    public async Task<ActivationResult> ActivateAsync(string licenseKey)
    {
        var machineCode = GetMachineCode();
        string? sessionToken = null;

        // Integrované aplikace (GamePresenter) umí Produkt+Sériové číslo → vynutí Google přihlášení
        // pro LastProductSeen auto-fill. Standalone apps (Capitano) jen licenseKey → žádný OAuth.
        if (authProvider != null)
        {
            if (!authProvider.IsAuthenticated)
            {
                var ok = await authProvider.SignInAsync();
                if (!ok)
                    return new ActivationResult { Success = false, Message = LicenseStrings.GoogleSignInError(authProvider.LastError) };
            }
            try
            {
                sessionToken = await authProvider.GetAccessTokenAsync();
            }
            catch (Exception ex)
            {
                return new ActivationResult { Success = false, Message = LicenseStrings.GoogleSignInRequired(ex.Message) };
            }
        }

        var request = new ActivationRequest
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode
        };

        var (success, response, _, errorMessage) = await apiClient.ActivateAsync(request, sessionToken);

        if (!success || response == null)
        {
            return new ActivationResult
            {
                Success = false,
                Message = errorMessage ?? LicenseStrings.ActivationFailed
            };
        }

        if (!response.Success)
        {
            return new ActivationResult
            {
                Success = false,
                Message = response.Message ?? LicenseStrings.ActivationFailed
            };
        }

        var license = new LicenseInfo
        {
            LicenseKey = licenseKey,
            LicenseType = response.LicenseType!.Value,
            IsValid = true,
            ExpiresAt = response.ExpiresAt,
            Features = response.Features ?? new Dictionary<string, object>(),
            IsHidden = response.IsHidden,
            MachineCode = machineCode  // persist binding so GetLocalLicense check works on next run
        };

        var storedData = new StoredLicenseData
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode,
            LicenseType = response.LicenseType.Value,
            Features = response.Features ?? new Dictionary<string, object>(),
            ActivatedAt = DateTime.UtcNow,
            ExpiresAt = response.ExpiresAt,
            ActivationExpiresAt = response.ActivationExpiresAt,
            IsHidden = response.IsHidden
        };
        storedData.Signature = ComputeSignature(storedData);
        licenseStorage.Save(storedData);

        return new ActivationResult
        {
            Success = true,
            Message = LicenseStrings.ActivationSuccess,
            License = license
        };
    }

    /// <summary>
    /// Aktivace standalone aplikace skrz sériové číslo (bez Google přihlášení, bez licenseKey v klientovi).
    /// Pro standalone apps (Capitano, BerryCue) – licenseKey je vždy vyplněný v Program.cs,
    /// takže existující <see cref="ActivateAsync"/> v tom nepomáhá.
    /// </summary>
    public async Task<ActivationResult> ActivateBySerialAsync(string serialNumber, string productCode, string? customerEmail = null, string? customerName = null)
    {
        var machineCode = GetMachineCode();

        var request = new ActivateBySerialRequest
        {
            SerialNumber = serialNumber,
            ProductCode = productCode,
            MachineCode = machineCode,
            CustomerEmail = customerEmail,
            CustomerName = customerName
        };

        var (success, response, errorMessage) = await apiClient.ActivateBySerialAsync(request);

        if (!success || response == null)
            return new ActivationResult { Success = false, Message = errorMessage ?? LicenseStrings.ActivationFailed };

        if (!response.Success)
            return new ActivationResult
            {
                Success = false,
                Message = response.Message ?? LicenseStrings.ActivationFailed
            };

        var license = new LicenseInfo
        {
            LicenseKey = response.LicenseKey ?? string.Empty,
            LicenseType = response.LicenseType ?? LicenseType.Subscription,
            IsValid = true,
            ExpiresAt = response.ExpiresAt,
            Features = response.Features ?? new Dictionary<string, object>(),
            IsHidden = response.IsHidden,
            MachineCode = machineCode
        };

        var storedData = new StoredLicenseData
        {
            LicenseKey = license.LicenseKey,
            MachineCode = machineCode,
            LicenseType = license.LicenseType,
            Features = license.Features,
            ActivatedAt = DateTime.UtcNow,
            ExpiresAt = response.ExpiresAt,
            ActivationExpiresAt = response.ActivationExpiresAt,
            IsHidden = response.IsHidden
        };
        storedData.Signature = ComputeSignature(storedData);
        licenseStorage.Save(storedData);

        return new ActivationResult
        {
            Success = true,
            Message = LicenseStrings.ActivationSuccess,
            License = license
        };
    }

    /// <summary>
    /// Generates an offline activation request as a paste-able text blob.
    /// The customer passes this string to the vendor. The vendor
    /// decodes it with the same offline key and creates a unlock code that is read back.
    /// </summary>
    public string GenerateOfflineActivationRequest(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(managerOptions.OfflineUnlockKey))
            throw new InvalidOperationException(
                LicenseStrings.OfflineNotConfigured);

        var machineCode = GetMachineCode();
        var payload = new OfflineActivationRequestPayload
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode
        };
        return OfflineUnlockCodeCodec.EncodeActivationRequest(payload, managerOptions.OfflineUnlockKey!);
    }

    /// <summary>
    /// Activates the local machine using a previously generated unlock code issued by the vendor.
    /// The unlock code is validated against the current machine code (must have been issued for THIS machine),
    /// the license key, and the offline key the vendor used to sign it.
    /// On success the license is persisted and becomes usable like any online-activated license.
    /// </summary>
    public ActivationResult ActivateOffline(string licenseKey, string unlockCode)
    {
        if (string.IsNullOrWhiteSpace(managerOptions.OfflineUnlockKey))
        {
            return new ActivationResult
            {
                Success = false,
                Message = LicenseStrings.OfflineNotConfiguredShort
            };
        }

        var payload = OfflineUnlockCodeCodec.Decode(unlockCode, managerOptions.OfflineUnlockKey);
        if (payload == null)
        {
            return new ActivationResult
            {
                Success = false,
                Message = LicenseStrings.OfflineCodeInvalid
            };
        }

        var machineCode = GetMachineCode();
        if (payload.MachineCode != machineCode)
        {
            return new ActivationResult
            {
                Success = false,
                Message = LicenseStrings.OfflineCodeMachineMismatch
            };
        }

        if (payload.LicenseKey != licenseKey)
        {
            return new ActivationResult
            {
                Success = false,
                Message = LicenseStrings.OfflineCodeKeyMismatch
            };
        }

        var license = new LicenseInfo
        {
            LicenseKey = licenseKey,
            LicenseType = payload.LicenseType,
            IsValid = true,
            ExpiresAt = payload.ExpiresAt,
            Features = payload.Features,
            IsHidden = payload.IsHidden,
            MachineCode = machineCode
        };

        var storedData = new StoredLicenseData
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode,
            LicenseType = payload.LicenseType,
            Features = payload.Features,
            ActivatedAt = DateTime.UtcNow,
            ExpiresAt = payload.ExpiresAt,
            ActivationExpiresAt = null,
            IsHidden = payload.IsHidden
        };
        storedData.Signature = ComputeSignature(storedData);
        licenseStorage.Save(storedData);

        return new ActivationResult
        {
            Success = true,
            Message = LicenseStrings.ActivationSuccessOffline,
            License = license
        };
    }

    public async Task<ActivationResult> DeactivateAsync(string licenseKey)
    {
        var machineCode = GetMachineCode();
        string? sessionToken = null;

        if (authProvider != null)
        {
            if (!authProvider.IsAuthenticated)
            {
                var ok = await authProvider.SignInAsync();
                if (!ok)
                    return new ActivationResult { Success = false, Message = LicenseStrings.GoogleSignInError(authProvider.LastError) };
            }
            try
            {
                sessionToken = await authProvider.GetAccessTokenAsync();
            }
            catch (Exception ex)
            {
                return new ActivationResult { Success = false, Message = LicenseStrings.GoogleSignInRequired(ex.Message) };
            }
        }

        var (success, _, _, errorMessage) = await apiClient.DeactivateAsync(licenseKey, machineCode, sessionToken);

        if (!success)
        {
            return new ActivationResult
            {
                Success = false,
                Message = errorMessage ?? LicenseStrings.DeactivationFailed
            };
        }

        licenseStorage.Clear();

        return new ActivationResult
        {
            Success = true,
            Message = LicenseStrings.DeactivationSuccess
        };
    }

    public async Task<ActivationResult> DeactivateAsync()
    {
        var machineCode = GetMachineCode();
        string? sessionToken = null;

        if (authProvider != null)
        {
            if (!authProvider.IsAuthenticated)
            {
                var ok = await authProvider.SignInAsync();
                if (!ok)
                    return new ActivationResult
                    {
                        Success = false,
                        Message = LicenseStrings.GoogleSignInError(authProvider.LastError)
                    };
            }
            try
            {
                sessionToken = await authProvider.GetAccessTokenAsync();
            }
            catch (Exception ex)
            {
                return new ActivationResult
                {
                    Success = false,
                    Message = LicenseStrings.GoogleSignInRequired(ex.Message)
                };
            }
        }

        var (success, _, _, errorMessage) = await apiClient.DeactivateAsync(managerOptions.ProductCode, machineCode, sessionToken);

        if (!success)
            return new ActivationResult
            {
                Success = false,
                Message = errorMessage ?? LicenseStrings.DeactivationFailed
            };

        licenseStorage.Clear();

        return new ActivationResult
        {
            Success = true,
            Message = LicenseStrings.DeactivationSuccess
        };
    }

    public async Task<LicenseInfo?> ValidateAsync(string licenseKey)
    {
        var machineCode = GetMachineCode();
        var request = new ValidationRequest
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode
        };

        var (success, response) = await apiClient.ValidateAsync(request);

        if (!success || response == null)
        {
            return null;
        }

        var license = new LicenseInfo
        {
            LicenseKey = licenseKey,
            IsValid = response.IsValid,
            ExpiresAt = response.ExpiresAt,
            Features = response.Features ?? new Dictionary<string, object>(),
            ErrorMessage = response.Message
        };

        return license;
    }

    public LicenseInfo? GetLocalLicense()
    {
        var storedData = licenseStorage.Load();
        if (storedData == null)
        {
            return null;
        }

        var machineCode = GetMachineCode();
        if (storedData.MachineCode != machineCode)
            return null; // Machine code mismatch

        // HMAC check only if HmacKey is configured (optional tamper-detection)
        if (!string.IsNullOrEmpty(managerOptions.HmacKey))
        {
            var expected = ComputeSignature(storedData);
            if (storedData.Signature != expected)
                return null;
        }

        return new LicenseInfo
        {
            LicenseKey = storedData.LicenseKey,
            LicenseType = storedData.LicenseType,
            IsValid = true,
            ExpiresAt = storedData.ExpiresAt,
            ActivationExpiresAt = storedData.ActivationExpiresAt,
            Features = storedData.Features,
            IsHidden = storedData.IsHidden,
            MachineCode = machineCode
        };
    }

    public string GetMachineCode()
    {
        machineCode ??= machineCodeProvider.GetMachineCode();
        return machineCode;
    }

    public async Task<CustomerLicensesResponse?> GetCustomerLicensesAsync(string email)
    {
        string? sessionToken = null;

        if (authProvider != null)
        {
            if (!authProvider.IsAuthenticated)
            {
                var ok = await authProvider.SignInAsync();
                if (!ok) return null;
            }
            try { sessionToken = await authProvider.GetAccessTokenAsync(); }
            catch { return null; }
        }

        var (success, response) = await apiClient.GetCustomerLicensesAsync(email, sessionToken);
        return success ? response : null;
    }

    public void StartHeartbeat(string licenseKey, string? sessionToken)
    {
        var machineCode = GetMachineCode();
        heartbeatService.Start(licenseKey, machineCode, sessionToken);
    }

    public async Task StopHeartbeatAsync()
    {
        await heartbeatService.StopAsync();
    }

    private void OnHeartbeatLicenseLost(object? sender, LicenseLostEventArgs e)
    {
        LicenseLost?.Invoke(this, e);
    }

    public async Task<string?> GetCheckoutUrlAsync(string productCode, string stripePriceId, string customerEmail, string? customerName = null)
    {
        string? sessionToken = null;
        if (authProvider != null)
        {
            if (!authProvider.IsAuthenticated)
            {
                var ok = await authProvider.SignInAsync();
                if (!ok) return null;
            }
            try { sessionToken = await authProvider.GetAccessTokenAsync(); }
            catch { return null; }
        }

        var (success, response) = await apiClient.CreateCheckoutAsync(
            new CreateCheckoutRequest { ProductCode = productCode, StripePriceId = stripePriceId, CustomerEmail = customerEmail, CustomerName = customerName },
            sessionToken);

        return success ? response?.Url : null;
    }

    public async Task<string?> GetSubscriptionPortalUrlAsync(string licenseKey)
    {
        var (success, response) = await apiClient.CreateSubscriptionPortalAsync(licenseKey);
        return success ? response?.Url : null;
    }

    public async Task<List<StripePriceInfo>?> GetAvailablePricesAsync(string productCode)
    {
        var (success, response) = await apiClient.GetAvailablePricesAsync(productCode);
        return success ? response?.Prices : null;
    }

    public Task<List<StripePriceInfo>?> GetAvailablePricesAsync() => GetAvailablePricesAsync(managerOptions.AppId);

    public void Dispose()
    {
        heartbeatService.Stop();
        heartbeatService.Dispose();
    }
}
