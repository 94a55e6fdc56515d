using BriveRen.Client.Auth;
using BriveRen.Client.Heartbeat;
using BriveRen.Client.Http;
using BriveRen.Client.MachineCode;
using BriveRen.Client.Models;
using BriveRen.Client.Storage;
using BriveRen.Shared.Crypto;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client;

/// <summary>
/// Main entry point for license management. Emits LicenseLost event when background heartbeat fails.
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
        // Heartbeat failures are forwarded through LicenseLost. OnHeartbeatLicenseLost re-raises
        // them with this manager as sender.
        heartbeatService.LicenseLost += OnHeartbeatLicenseLost;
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
        // Reports failure as a result rather than throwing, unlike
        // GenerateOfflineActivationRequest.
        if (string.IsNullOrWhiteSpace(managerOptions.OfflineUnlockKey))
        {
            return new ActivationResult
            {
                Success = false,
                Message = LicenseStrings.OfflineNotConfiguredShort
            };
        }

        // A null payload covers any code that fails to decode with this key. Machine and license
        // key are checked only after a successful decode, each with its own message.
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
        // The code is bound to the machine that generated the request, so a code copied to another
        // machine is rejected here.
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

        // ActivationExpiresAt stays null because an offline activation has no server-side
        // activation period.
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
        // Set last, once every other field is filled, so that GetLocalLicense recomputing the
        // signature from the loaded data gets the same value when HmacKey is configured.
        storedData.Signature = ComputeSignature(storedData);
        licenseStorage.Save(storedData);

        return new ActivationResult
        {
            Success = true,
            Message = LicenseStrings.ActivationSuccessOffline,
            License = license
        };
    }

    public LicenseInfo? GetLocalLicense()
    {
        var storedData = licenseStorage.Load();
        if (storedData == null)
        {
            return null;
        }

        var machineCode = GetMachineCode();
        // A license saved on another machine is treated the same as having no license.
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
        // The provider is called at most once per instance. Later calls reuse the cached value, so
        // activation, local checks and heartbeats all use the same machine code.
        machineCode ??= machineCodeProvider.GetMachineCode();
        return machineCode;
    }

    public void StartHeartbeat(string licenseKey, string? sessionToken)
    {
        var machineCode = GetMachineCode();
        heartbeatService.Start(licenseKey, machineCode, sessionToken);
    }

    private void OnHeartbeatLicenseLost(object? sender, LicenseLostEventArgs e)
    {
        LicenseLost?.Invoke(this, e);
    }

    public Task<List<StripePriceInfo>?> GetAvailablePricesAsync() => GetAvailablePricesAsync(managerOptions.AppId);

    public void Dispose()
    {
        // The heartbeat is stopped before it is disposed.
        heartbeatService.Stop();
        heartbeatService.Dispose();
    }
}
