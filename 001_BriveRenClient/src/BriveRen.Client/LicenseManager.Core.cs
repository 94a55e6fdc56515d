/*
 * Wraps licensing operations of the class around its shared apiClient, authProvider,
 * heartbeatService and managerOptions. Portal-link requests wrap an email into a PortalLinkRequest
 * and return the API response unchanged. Sign-in and sign-out go through the optional auth
 * provider. The checkout flow creates a checkout, shows or opens its URL, waits on the session id
 * for payment, then activates the returned license key.
 */
using BriveRen.Client.Models;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client;

public partial class LicenseManager : ILicenseManager, IDisposable
{
    public async Task<PortalLinkResponse> GetPortalLinkAsync(string email)
    {
        var request = new PortalLinkRequest { Email = email };
        return await apiClient.RequestPortalLinkAsync(request);
    }

    public async Task<PortalLinkResponse> GetZohoPortalLinkAsync(string email)
    {
        var request = new PortalLinkRequest { Email = email };
        return await apiClient.RequestZohoPortalLinkAsync(request);
    }

    /// <summary>
    /// Tries the cached token first so the user is only prompted when silent acquisition yields
    /// null; a null interactive result becomes false rather than an exception, while a missing
    /// provider throws.
    /// </summary>
    public async Task<bool> SignInAsync(CancellationToken ct = default)
    {
        if (authProvider is null)
            throw new InvalidOperationException("Microsoft auth is not configured.");

        var silent = await authProvider.AcquireTokenSilentAsync(ct);
        if (silent is not null)
            return true;

        var interactive = await authProvider.AcquireTokenInteractiveAsync(ct);
        return interactive is not null;
    }

    /// <summary>
    /// Without an auth provider this completes as a no-op, unlike SignInAsync which throws.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (authProvider is not null)
            await authProvider.SignOutAsync();
    }

    public async Task StopHeartbeatAsync()
    {
        await heartbeatService.StopAsync();
    }

    /// <summary>
    /// Each failure path returns Success = false with a message instead of throwing, so callers
    /// check the result rather than catch.
    /// </summary>
    public async Task<SubscriptionResult> SubscribeWithCheckoutAsync(
        string email,
        string? name = null,
        string? stripePriceId = null,
        IProgress<string>? progress = null,
        Func<string, Task>? openBrowserAsync = null,
        CancellationToken cancellationToken = default)
    {
        var checkout = await CreateCheckoutAsync(
            managerOptions.AppId,
            stripePriceId,
            email,
            name);

        if (!checkout.Success || string.IsNullOrEmpty(checkout.CheckoutUrl))
        {
            return new SubscriptionResult
            {
                Success = false,
                Message = checkout.Message ?? "Checkout unavailable."
            };
        }

        // Without a session the payment could not be followed: the page is not opened
        if (string.IsNullOrEmpty(checkout.SessionId))
        {
            return new SubscriptionResult
            {
                Success = false,
                Message = "Checkout session missing."
            };
        }

        // The URL goes into the progress text so the user can still open it when no
        // openBrowserAsync callback is given.
        progress?.Report("Opening Zoho checkout...\n" + checkout.CheckoutUrl);

        if (openBrowserAsync is not null)
            await openBrowserAsync(checkout.CheckoutUrl);

        progress?.Report("Waiting for Zoho payment confirmation...");

        var checkoutResult = await WaitForCheckoutAsync(
            checkout.SessionId,
            null,
            null,
            progress,
            cancellationToken);

        // A reported success without a license key counts as failure, because ActivateAsync needs
        // that key.
        if (!checkoutResult.Success || string.IsNullOrEmpty(checkoutResult.LicenseKey))
        {
            return new SubscriptionResult
            {
                Success = false,
                Message = checkoutResult.Message ?? "Payment not confirmed."
            };
        }

        progress?.Report("Payment confirmed. Activating license...");

        var activation = await ActivateAsync(checkoutResult.LicenseKey);

        // LicenseKey is set even when activation fails, so the paid key still reaches the caller;
        // a failure message "x" becomes "Activation failed: x".
        return new SubscriptionResult
        {
            Success = activation.Success,
            Message = activation.Success
                ? activation.Message
                : "Activation failed: " + activation.Message,
            LicenseKey = checkoutResult.LicenseKey,
            Activation = activation
        };
    }
}
