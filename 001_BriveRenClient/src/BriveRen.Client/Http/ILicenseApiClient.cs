using BriveRen.Shared.DTOs;

namespace BriveRen.Client.Http;

/// <summary>
/// Interface for the license API client. Allows for mocking in tests.
/// </summary>
public interface ILicenseApiClient
{
    /// <summary>
    /// Every member returns a nullable result, so callers must handle null as well as a response.
    /// </summary>
    Task<ActivationResponse?> ActivateAsync(ActivationRequest request);
    Task<ActivationResponse?> ActivateBySerialAsync(SerialActivationRequest request);
    /// <summary>
    /// Deactivation reuses ActivationResponse, so both outcomes are read from one shape.
    /// </summary>
    Task<ActivationResponse?> DeactivateAsync(DeactivationRequest request);
    Task<ValidationResponse?> ValidateAsync(ValidationRequest request);
    Task<HeartbeatResponse?> HeartbeatAsync(HeartbeatRequest request);
    /// <summary>
    /// Seat release reuses HeartbeatResponse rather than a type of its own.
    /// </summary>
    Task<HeartbeatResponse?> ReleaseAsync(ReleaseRequest request);
    Task<LicenseInfoResponse?> GetInfoAsync(string licenseKey);
    Task<CustomerLicensesResponse?> GetCustomerLicensesAsync(string email);
    Task<CheckoutResponse?> CreateCheckoutSessionAsync(CheckoutRequest request);
    Task<PortalResponse?> CreatePortalSessionAsync(PortalRequest request);
    Task<PriceListResponse?> GetPricesAsync(string productCode);
    /// <summary>
    /// Takes the Stripe session id; the Zoho counterpart takes a hosted page id but returns the
    /// same CheckoutResultResponse.
    /// </summary>
    Task<CheckoutResultResponse?> GetCheckoutResultAsync(string sessionId);
    Task<PortalLinkResponse?> RequestPortalLinkAsync(PortalLinkRequest request);

    // ── Zoho Billing ──────────────────────────────────────────────
    Task<ZohoPlanListResponse?> GetZohoPlansAsync(string productCode);
    Task<CheckoutResponse?> CreateZohoCheckoutSessionAsync(ZohoCheckoutRequest request);
    Task<CheckoutResultResponse?> GetZohoCheckoutResultAsync(string hostedPageId);
    /// <summary>
    /// Shares PortalLinkRequest with the Stripe variant.
    /// </summary>
    Task<PortalLinkResponse?> RequestZohoPortalLinkAsync(PortalLinkRequest request);
    /// <summary>
    /// Takes only an email, with no access token.
    /// </summary>
    Task<SubscriptionLookupResponse?> CheckSubscriptionProviderAsync(string email);

    // ── Customer self-service (Entra-authenticated) ──────────────

    /// <summary>Gets all licenses for the authenticated customer.</summary>
    Task<CustomerLicensesResponse?> GetMyLicensesAsync(string accessToken);

    /// <summary>Auto-activates a license for this device using the authenticated customer's email.</summary>
    Task<ActivationResponse?> AutoActivateAsync(AutoActivateRequest request, string accessToken);

    /// <summary>Gets the customer's Stripe portal URL.</summary>
    Task<PortalResponse?> GetMyPortalSessionAsync(string accessToken);

    /// <summary>Requests a branded Stripe portal email for the authenticated customer.</summary>
    Task<PortalLinkResponse?> RequestMyPortalLinkAsync(string accessToken);

    /// <summary>Requests a branded Zoho portal email for the authenticated customer.</summary>
    Task<PortalLinkResponse?> RequestMyZohoPortalLinkAsync(string accessToken);
}
