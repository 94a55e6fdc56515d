/*
 * Completes ILicenseManager for LicenseManager by forwarding each interface member to a method of
 * another part of the same partial class, often under a different name. Some forwarders also
 * reorder parameters or fill one in from the options. No state lives here: the customer properties
 * read the authProvider field, and the parameterless Zoho plan lookup reads managerOptions. A
 * change to a target method's name or parameter order must be matched in its forwarder here.
 */
using BriveRen.Client.Models;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client;

/// <summary>
/// <see cref="ILicenseManager"/> members whose work is done by the members of the other parts.
/// </summary>
public partial class LicenseManager : ILicenseManager, IDisposable
{
    public Task<LicenseInfo> ValidateAsync(string licenseKey) => CheckAsync(licenseKey);

    public Task<CheckoutResponse> CreateCheckoutAsync(string productCode, string stripePriceId, string customerEmail, string? customerName = null)
        => CreateCheckoutSessionAsync(productCode, stripePriceId, customerEmail, customerName);

    public Task<CheckoutResponse> CreateZohoCheckoutAsync(string productCode, string planCode, string customerEmail, string? customerName = null)
        => CreateZohoCheckoutSessionAsync(productCode, planCode, customerEmail, customerName);

    /// <summary>
    /// The interface takes the price id first, but SubscribeWithCheckoutAsync takes email, name,
    /// price id, progress, browser callback and token in that order. Keep this mapping in step if
    /// either signature changes.
    /// </summary>
    public Task<SubscriptionResult> SubscribeAsync(string stripePriceId, string customerEmail, Func<string, Task> openBrowserAsync,
        string? customerName = null, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => SubscribeWithCheckoutAsync(customerEmail, customerName, stripePriceId, progress, openBrowserAsync, cancellationToken);

    /// <summary>
    /// This is the same reordering as SubscribeAsync, with the Zoho plan code in the third slot of
    /// BuyLicenseAsync.
    /// </summary>
    public Task<SubscriptionResult> SubscribeZohoAsync(string planCode, string customerEmail, Func<string, Task> openBrowserAsync,
        string? customerName = null, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => BuyLicenseAsync(customerEmail, customerName, planCode, progress, openBrowserAsync, cancellationToken);

    public async Task<List<ZohoPlanInfo>?> GetZohoPlansAsync(string productCode) => await LoadZohoPlansAsync(productCode);

    /// <summary>
    /// LicenseManagerOptions.AppId serves as the product code, which is the value the options
    /// document for Zoho plans.
    /// </summary>
    public Task<List<ZohoPlanInfo>?> GetZohoPlansAsync() => GetZohoPlansAsync(managerOptions.AppId);

    public async Task<SubscriptionLookupResponse?> ManageSubscriptionAsync(string email, Func<string, Task> openBrowserAsync)
        => await LookupSubscriptionAsync(email, openBrowserAsync);

    public Task<bool> OpenSubscriptionPortalAsync(string licenseKey, Func<string, Task> openBrowserAsync)
        => OpenSubscriptionUrlAsync(licenseKey, openBrowserAsync);

    public Task<bool> OpenZohoSubscriptionPortalAsync(string licenseKey, Func<string, Task> openBrowserAsync)
        => NavigateSubscriptionPortalAsync(licenseKey, openBrowserAsync);

    public Task<bool> OpenMySubscriptionPortalAsync(Func<string, Task> openBrowserAsync) => OpenPortalSessionAsync(openBrowserAsync);

    public async Task<PortalLinkResponse?> RequestPortalLinkAsync(string email) => await GetPortalLinkAsync(email);

    public async Task<PortalLinkResponse?> RequestZohoPortalLinkAsync(string email) => await GetZohoPortalLinkAsync(email);

    /// <summary>
    /// This calls the parameterless RequestPortalLinkAsync of the class, not the email overload
    /// above. The Zoho variant below does the same with its own parameterless overload.
    /// </summary>
    public async Task<PortalLinkResponse?> RequestMyPortalLinkAsync() => await RequestPortalLinkAsync();

    public async Task<PortalLinkResponse?> RequestMyZohoPortalLinkAsync() => await RequestZohoPortalLinkAsync();

    public Task<bool> SignInCustomerAsync(CancellationToken cancellationToken = default) => SignInAsync(cancellationToken);

    public Task SignOutCustomerAsync() => SignOutAsync();

    /// <summary>
    /// This is false when no sign-in provider exists. LicenseService.Create leaves the provider
    /// null when neither an auth argument nor a B2C client id is given.
    /// </summary>
    public bool IsCustomerSignedIn => authProvider?.IsSignedIn ?? false;

    /// <summary>
    /// This is null when there is no sign-in provider.
    /// </summary>
    public string? CustomerEmail => authProvider?.CurrentUserEmail;
}
