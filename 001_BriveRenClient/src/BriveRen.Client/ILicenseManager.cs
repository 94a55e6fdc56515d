using BriveRen.Client.Models;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client;

/// <summary>
/// Interface for the license manager. Allows for mocking in tests.
/// </summary>
public interface ILicenseManager
{
    // ── Activation & Licensing (serial number based) ─────────────

    /// <summary>Activates a license on this device.</summary>
    Task<ActivationResult> ActivateAsync(string licenseKey);

    /// <summary>
    /// Activates a license using serial number + product code.
    /// Useful when user doesn't have the full license key.
    /// </summary>
    Task<ActivationResult> ActivateBySerialAsync(
        string serialNumber,
        string productCode,
        string? customerEmail = null,
        string? customerName = null);

    /// <summary>Generates an offline activation request file content.</summary>
    string GenerateOfflineActivationRequest(string licenseKey);

    /// <summary>Activates using an offline response (unlock code).</summary>
    ActivationResult ActivateOffline(string licenseKey, string unlockCode);

    /// <summary>Deactivates the given license on this device.</summary>
    Task<ActivationResult> DeactivateAsync(string licenseKey);

    /// <summary>Deactivates the currently stored license.</summary>
    Task<ActivationResult> DeactivateAsync();

    /// <summary>Validates the current license against the server.</summary>
    Task<LicenseInfo> ValidateAsync(string licenseKey);

    /// <summary>Gets the locally stored license info without server call.</summary>
    LicenseInfo GetLocalLicense();

    /// <summary>Gets this device's machine code.</summary>
    string GetMachineCode();

    /// <summary>Gets all licenses for a specific email address.</summary>
    Task<CustomerLicensesResponse?> GetCustomerLicensesAsync(string email);

    // ── Network Accelerator (heartbeat for concurrent licensing) ──

    /// <summary>Starts sending periodic heartbeats for a network license.</summary>
    void StartHeartbeat(string licenseKey, string sessionToken);

    /// <summary>Stops the heartbeat and releases the network seat.</summary>
    Task StopHeartbeatAsync();

    // ── CRM integration ───────────────────────────────────────────

    /// <summary>Gets the Stripe Checkout URL for a product purchase.</summary>
    Task<string?> GetCheckoutUrlAsync(
        string productCode,
        string stripePriceId,
        string customerEmail,
        string? customerName = null);

    /// <summary>Gets the Stripe Customer Portal URL to manage/cancel subscription.</summary>
    Task<string?> GetSubscriptionPortalUrlAsync(string licenseKey);

    /// <summary>Gets available Stripe prices for a product.</summary>
    Task<List<StripePriceInfo>?> GetAvailablePricesAsync(string productCode);

    /// <summary>Gets all available Stripe prices.</summary>
    Task<List<StripePriceInfo>?> GetAvailablePricesAsync();

    /// <summary>Creates a checkout session with full result (URL + session ID).</summary>
    Task<CheckoutResponse?> CreateCheckoutAsync(
        string productCode,
        string stripePriceId,
        string customerEmail,
        string? customerName = null);

    /// <summary>Gets the result of a completed checkout session.</summary>
    Task<CheckoutResultResponse?> GetCheckoutResultAsync(string sessionId);

    /// <summary>Waits for a checkout session to complete (polls the result endpoint).</summary>
    Task<CheckoutResultResponse?> WaitForCheckoutAsync(
        string sessionId,
        TimeSpan? timeout = null,
        TimeSpan? pollingInterval = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Requests a portal access email (simple, no license key needed).</summary>
    Task<PortalLinkResponse?> RequestPortalLinkAsync(string email);

    /// <summary>
    /// Full subscription flow: creates checkout, opens browser, waits for payment, retrieves license.
    /// </summary>
    Task<SubscriptionResult> SubscribeAsync(
        string stripePriceId,
        string customerEmail,
        Func<string, Task> openBrowserAsync,
        string? customerName = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Opens the subscription management portal.</summary>
    Task<bool> OpenSubscriptionPortalAsync(
        string licenseKey,
        Func<string, Task> openBrowserAsync);

    /// <summary>Event fired when the server explicitly revokes this device's license.</summary>
    event EventHandler<LicenseLostEventArgs>? LicenseLost;

    // ── Zoho Billing ──────────────────────────────────────────────

    /// <summary>Gets available Zoho subscription plans for a product.</summary>
    Task<List<ZohoPlanInfo>?> GetZohoPlansAsync(string productCode);

    /// <summary>Gets all available Zoho subscription plans.</summary>
    Task<List<ZohoPlanInfo>?> GetZohoPlansAsync();

    /// <summary>Creates a Zoho Billing checkout session.</summary>
    Task<CheckoutResponse?> CreateZohoCheckoutAsync(
        string productCode, string planCode, string customerEmail, string? customerName = null);

    /// <summary>Gets the result of a completed Zoho checkout.</summary>
    Task<CheckoutResultResponse?> GetZohoCheckoutResultAsync(string hostedPageId);

    /// <summary>Waits for a Zoho checkout to complete.</summary>
    Task<CheckoutResultResponse?> WaitForZohoCheckoutAsync(
        string hostedPageId, TimeSpan? timeout = null, TimeSpan? pollingInterval = null,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Requests a Zoho portal access email.</summary>
    Task<PortalLinkResponse?> RequestZohoPortalLinkAsync(string email);

    /// <summary>Full Zoho subscription flow: checkout → browser → wait → license.</summary>
    Task<SubscriptionResult> SubscribeZohoAsync(
        string planCode, string customerEmail, Func<string, Task> openBrowserAsync,
        string? customerName = null, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Opens the Zoho subscription management page for the current license.</summary>
    Task<bool> OpenZohoSubscriptionPortalAsync(string licenseKey, Func<string, Task> openBrowserAsync);

    /// <summary>Checks which billing provider (Stripe or Zoho) has a subscription for this email.</summary>
    Task<SubscriptionLookupResponse?> CheckSubscriptionProviderAsync(string email);

    /// <summary>Universal "manage my subscription": checks both providers and opens the correct portal.</summary>
    Task<SubscriptionLookupResponse?> ManageSubscriptionAsync(
        string email, Func<string, Task> openBrowserAsync);

    // ── Customer self-service (Entra ID sign-in) ────────────────

    /// <summary>
    /// Signs in the customer using Microsoft Entra ID (CIAM).
    /// Opens the browser for authentication.
    /// </summary>
    Task<bool> SignInCustomerAsync(CancellationToken cancellationToken = default);

    /// <summary>Signs out the customer from Entra ID.</summary>
    Task SignOutCustomerAsync();

    /// <summary>Whether the customer is currently signed in.</summary>
    bool IsCustomerSignedIn { get; }

    /// <summary>The signed-in customer's email (from Entra ID).</summary>
    string? CustomerEmail { get; }

    /// <summary>
    /// Gets all licenses for the currently signed-in customer.
    /// Authenticates via Entra ID token.
    /// </summary>
    Task<CustomerLicensesResponse?> GetMyLicensesAsync();

    /// <summary>
    /// Auto-activates the best license for this device.
    /// Authenticates via Entra ID, server finds license by customer email,
    /// then activates this machine's code.
    /// </summary>
    Task<ActivationResult> AutoActivateAsync();

    /// <summary>
    /// Opens the customer's own subscription management portal via Stripe.
    /// Authenticates via Entra ID token.
    /// </summary>
    Task<bool> OpenMySubscriptionPortalAsync(Func<string, Task> openBrowserAsync);

    /// <summary>
    /// Requests a branded portal access email (Stripe or Zoho) for the signed-in customer.
    /// Authenticates via Entra ID token.
    /// </summary>
    Task<PortalLinkResponse?> RequestMyPortalLinkAsync();

    /// <summary>
    /// Requests a branded Zoho portal access email for the signed-in customer.
    /// Authenticates via Entra ID token.
    /// </summary>
    Task<PortalLinkResponse?> RequestMyZohoPortalLinkAsync();
}
