/*
 * Activates, deactivates and starts checkout for licenses through the API client, tying each
 * activation to this machine's code. The three activation methods share one shape. Each builds a
 * request carrying the machine code and machine name, then sends it. On failure it returns only
 * the server message. On success it builds a LicenseInfo marked valid from the response fields.
 * Non-subscription responses are also passed to SaveLocalLicense, while subscription results are
 * only returned to the caller. Deactivation deletes stored data only after the server reports
 * success, and the checkout and subscription lookup calls hand their arguments straight to the API
 * client.
 */
using BriveRen.Client.Models;
using BriveRen.Shared.DTOs;
using BriveRen.Shared.Enums;

namespace BriveRen.Client;

public partial class LicenseManager : ILicenseManager, IDisposable
{
    public async Task<ActivationResult> ActivateAsync(string licenseKey)
    {
        // GetMachineCode asks the provider once and caches the value, so the code sent here
        // matches what GetLocalLicense later compares against stored data.
        var machineCode = GetMachineCode();

        var request = new ActivationRequest
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode,
            MachineName = Environment.MachineName
        };

        var response = await apiClient.ActivateAsync(request);

        if (!response.Success)
        {
            // A failed result carries no License or SessionToken, so callers must check Success
            // before reading them.
            return new ActivationResult
            {
                Success = false,
                Message = response.Message
            };
        }

        var licenseInfo = new LicenseInfo
        {
            LicenseKey = licenseKey,
            LicenseType = response.LicenseType,
            IsValid = true,
            ExpiresAt = response.ExpiresAt,
            Features = response.Features,
            IsHidden = response.IsHidden,
            MachineCode = machineCode
        };

        // 订阅类型不缓存到本地，需要定期联网验证
        if (response.LicenseType != LicenseType.Subscription)
        {
            // The key saved here is the caller's own input, not a value echoed back by the server.
            SaveLocalLicense(licenseKey, machineCode, response);
        }

        // The session token is handed back so the caller can pass it, with the key, to
        // StartHeartbeat.
        return new ActivationResult
        {
            Success = true,
            Message = response.Message,
            License = licenseInfo,
            SessionToken = response.SessionToken
        };
    }

    /// <summary>
    /// The caller supplies a serial number instead of a key, and the license key is learned from
    /// the server's response.
    /// </summary>
    public async Task<ActivationResult> ActivateBySerialAsync(string serialNumber, string? productCode = null, string? customerEmail = null, string? customerName = null)
    {
        var machineCode = GetMachineCode();

        var request = new SerialActivationRequest
        {
            SerialNumber = serialNumber,
            ProductCode = productCode,
            MachineCode = machineCode,
            MachineName = Environment.MachineName,
            CustomerEmail = customerEmail,
            CustomerName = customerName
        };

        var response = await apiClient.ActivateBySerialAsync(request);

        if (!response.Success)
        {
            return new ActivationResult
            {
                Success = false,
                Message = response.Message
            };
        }

        // A response without a LicenseKey yields an empty key rather than null, so
        // LicenseInfo.LicenseKey is never null on this path.
        var licenseInfo = new LicenseInfo
        {
            LicenseKey = response.LicenseKey ?? string.Empty,
            LicenseType = response.LicenseType,
            IsValid = true,
            ExpiresAt = response.ExpiresAt,
            Features = response.Features,
            IsHidden = response.IsHidden,
            MachineCode = machineCode
        };

        // 订阅类型不缓存到本地，需要定期联网验证
        if (response.LicenseType != LicenseType.Subscription)
        {
            // The same empty-string fallback reaches storage, so a missing server key is saved as
            // an empty key.
            SaveLocalLicense(response.LicenseKey ?? string.Empty, machineCode, response);
        }

        return new ActivationResult
        {
            Success = true,
            Message = response.Message,
            License = licenseInfo,
            SessionToken = response.SessionToken
        };
    }

    /// <summary>
    /// Activates without any key or serial, relying on the customer access token and identifying
    /// the product by managerOptions.AppId.
    /// </summary>
    public async Task<ActivationResult> AutoActivateAsync()
    {
        // The token is fetched before anything is sent, so an exception from GetAccessTokenAsync
        // stops the call before any request reaches the server.
        var accessToken = await GetAccessTokenAsync();
        var machineCode = GetMachineCode();

        var request = new AutoActivateRequest
        {
            ProductCode = managerOptions.AppId,
            MachineCode = machineCode,
            MachineName = Environment.MachineName
        };

        var response = await apiClient.AutoActivateAsync(request, accessToken);

        if (!response.Success)
        {
            return new ActivationResult
            {
                Success = false,
                Message = response.Message
            };
        }

        var licenseInfo = new LicenseInfo
        {
            LicenseKey = response.LicenseKey ?? string.Empty,
            LicenseType = response.LicenseType,
            IsValid = true,
            ExpiresAt = response.ExpiresAt,
            Features = response.Features,
            IsHidden = response.IsHidden,
            MachineCode = machineCode
        };

        // 订阅类型不缓存到本地，需要定期联网验证
        if (response.LicenseType != LicenseType.Subscription)
        {
            SaveLocalLicense(response.LicenseKey ?? string.Empty, machineCode, response);
        }

        return new ActivationResult
        {
            Success = true,
            Message = response.Message,
            License = licenseInfo,
            SessionToken = response.SessionToken
        };
    }

    public async Task<SubscriptionLookupResponse> CheckSubscriptionProviderAsync(string email)
    {
        // Returns the API client's lookup response unchanged.
        return await apiClient.CheckSubscriptionProviderAsync(email);
    }

    public async Task<CheckoutResponse> CreateCheckoutSessionAsync(
        string productCode,
        string stripePriceId,
        string? customerEmail = null,
        string? customerName = null)
    {
        var request = new CheckoutRequest
        {
            ProductCode = productCode,
            StripePriceId = stripePriceId,
            CustomerEmail = customerEmail,
            CustomerName = customerName
        };

        // The Stripe price id travels as given, and no local state is touched by checkout.
        return await apiClient.CreateCheckoutSessionAsync(request);
    }

    public async Task<CheckoutResponse> CreateZohoCheckoutSessionAsync(
        string productCode,
        string planCode,
        string? customerEmail = null,
        string? customerName = null)
    {
        var request = new ZohoCheckoutRequest
        {
            ProductCode = productCode,
            PlanCode = planCode,
            CustomerEmail = customerEmail,
            CustomerName = customerName
        };

        // Zoho checkout mirrors the Stripe call but sends a plan code instead of a price id.
        return await apiClient.CreateZohoCheckoutSessionAsync(request);
    }

    public async Task<ActivationResult> DeactivateAsync(string licenseKey)
    {
        var machineCode = GetMachineCode();

        var request = new DeactivationRequest
        {
            LicenseKey = licenseKey,
            MachineCode = machineCode
        };

        var response = await apiClient.DeactivateAsync(request);

        // On failure the stored license is left in place, so GetLocalLicense can still return it
        // on this machine.
        if (response.Success)
        {
            licenseStorage.Delete();
        }

        // Only Success and Message are filled, since deactivation returns no license.
        return new ActivationResult
        {
            Success = response.Success,
            Message = response.Message
        };
    }
}
