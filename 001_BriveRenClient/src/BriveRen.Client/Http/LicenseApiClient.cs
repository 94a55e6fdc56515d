/*
 * Turns calls on ILicenseApiClient into HTTP requests to a license server covering activation,
 * validation, heartbeat and release, license and subscription lookups, prices and plans, checkout
 * sessions and billing-portal links. Every request uses a relative path, so the injected
 * HttpClient must already have a BaseAddress. Nearly every method reads the JSON body through
 * ReadResultAsync and, if nothing usable comes back, returns a failure DTO with a fixed message
 * instead of null; GetInfoAsync is the one method that returns null on a refusal. Methods that
 * take an access token build their own HttpRequestMessage so the Bearer header goes on that
 * request only and not on the shared client. The class keeps no state besides the client, so its
 * methods need no particular call order.
 */
using System.Net.Http.Json;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client.Http;

/// <summary>
/// Stateless apart from the HttpClient, so one instance can serve concurrent calls to the extent
/// the client itself allows.
/// </summary>
public class LicenseApiClient : ILicenseApiClient
{
    /// <summary>
    /// Supplied from outside and never disposed here; its base address, timeout and default headers
    /// apply to every call below.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// No null check: a null client is accepted here and only fails at the first request.
    /// </summary>
    public LicenseApiClient(HttpClient httpClient)
    {
        _http = httpClient;
    }

    // A refusal whose body is not JSON (an empty 401, a 5xx error page) reads as no result, so the caller gets its failure response
    private static async Task<T?> ReadResultAsync<T>(HttpResponseMessage resp) where T : class
    {
        // Transport failures such as HttpRequestException or a timeout are not caught anywhere in
        // this class and reach the caller as exceptions.
        try
        {
            // A refusal that still carries a JSON body (say a 400 with success false and a
            // message) is returned as the server wrote it. A body of literal null also yields null
            // without an exception.
            return await resp.Content.ReadFromJsonAsync<T>();
        }
        catch (System.Text.Json.JsonException) when (!resp.IsSuccessStatusCode)
        {
            return null;
        }
    }

    public async Task<ActivationResponse> ActivateAsync(ActivationRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/activate", request);
        var result = await ReadResultAsync<ActivationResponse>(resp);
        // The fallback keeps callers free of null checks; they only need to read Success and
        // Message.
        return result ?? new ActivationResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<ActivationResponse> ActivateBySerialAsync(SerialActivationRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/activate-by-serial", request);
        var result = await ReadResultAsync<ActivationResponse>(resp);
        return result ?? new ActivationResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<ActivationResponse> AutoActivateAsync(AutoActivateRequest autoRequest, string accessToken)
    {
        // The using disposes the request and its JSON content once the call returns; the response
        // is left to the garbage collector.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/license/activate-auto");
        // Set per request because the HttpClient is shared, and a default header would leak one
        // user's token into unrelated calls.
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // JsonContent.Create serializes with the web defaults, the same as PostAsJsonAsync in the
        // other methods, so property naming matches across endpoints.
        req.Content = JsonContent.Create(autoRequest);
        var resp = await _http.SendAsync(req);
        var result = await ReadResultAsync<ActivationResponse>(resp);
        return result ?? new ActivationResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<ActivationResponse> DeactivateAsync(DeactivationRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/deactivate", request);
        var result = await ReadResultAsync<ActivationResponse>(resp);
        return result ?? new ActivationResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<SubscriptionLookupResponse> CheckSubscriptionProviderAsync(string email)
    {
        var resp = await _http.GetAsync("api/v1/license/subscription-lookup?email=" + Uri.EscapeDataString(email));
        var result = await ReadResultAsync<SubscriptionLookupResponse>(resp);
        // Provider is set to "unknown" so callers can branch on a non-null string even when no
        // result was read.
        return result ?? new SubscriptionLookupResponse { Success = false, Provider = "unknown", Message = "Network error — could not reach license server" };
    }

    public async Task<ValidationResponse> ValidateAsync(ValidationRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/validate", request);
        var result = await ReadResultAsync<ValidationResponse>(resp);
        return result ?? new ValidationResponse { IsValid = false, Message = "Invalid response from server" };
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/heartbeat", request);
        var result = await ReadResultAsync<HeartbeatResponse>(resp);
        return result ?? new HeartbeatResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<HeartbeatResponse> ReleaseAsync(ReleaseRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/release", request);
        var result = await ReadResultAsync<HeartbeatResponse>(resp);
        return result ?? new HeartbeatResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<LicenseInfoResponse?> GetInfoAsync(string licenseKey)
    {
        // Escaping keeps the key inside one path segment; a key containing "/" is sent as "%2F".
        var resp = await _http.GetAsync($"api/v1/license/info/{Uri.EscapeDataString(licenseKey)}");
        // Unlike the other methods, this skips ReadResultAsync: any non-success status gives null,
        // so null covers both a missing and a refused key.
        if (!resp.IsSuccessStatusCode) return null;
        // Here a success response with a non-JSON body throws rather than falling back.
        return await resp.Content.ReadFromJsonAsync<LicenseInfoResponse>();
    }

    public async Task<CustomerLicensesResponse> GetCustomerLicensesAsync(string email)
    {
        // This path has no api/v1 prefix, so it resolves directly under the client's base address.
        var resp = await _http.GetAsync($"customer/licenses?email={Uri.EscapeDataString(email)}");
        var result = await ReadResultAsync<CustomerLicensesResponse>(resp);
        return result ?? new CustomerLicensesResponse { Success = false, Message = "Failed to fetch licenses" };
    }

    public async Task<CheckoutResponse> CreateCheckoutSessionAsync(CheckoutRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/checkout/create", request);
        var result = await ReadResultAsync<CheckoutResponse>(resp);
        return result ?? new CheckoutResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<PortalResponse> CreatePortalSessionAsync(PortalRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/portal", request);
        var result = await ReadResultAsync<PortalResponse>(resp);
        return result ?? new PortalResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<PortalResponse> GetMyPortalSessionAsync(string accessToken)
    {
        // The POST has no content; the server identifies the customer only from the Bearer token.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/license/my-portal");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        var result = await ReadResultAsync<PortalResponse>(resp);
        return result ?? new PortalResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<CustomerLicensesResponse> GetMyLicensesAsync(string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/v1/license/my-licenses");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        var result = await ReadResultAsync<CustomerLicensesResponse>(resp);
        return result ?? new CustomerLicensesResponse { Success = false, Message = "Failed to fetch licenses" };
    }

    public async Task<PriceListResponse> GetPricesAsync(string productCode)
    {
        // productCode is escaped as one path segment, just like the license key in GetInfoAsync.
        var resp = await _http.GetAsync($"products/prices/{Uri.EscapeDataString(productCode)}");
        var result = await ReadResultAsync<PriceListResponse>(resp);
        return result ?? new PriceListResponse { Success = false, Message = "Failed to fetch prices" };
    }

    public async Task<CheckoutResultResponse?> GetCheckoutResultAsync(string sessionId)
    {
        var resp = await _http.GetAsync($"api/v1/checkout/result?session_id={Uri.EscapeDataString(sessionId)}");
        var result = await ReadResultAsync<CheckoutResultResponse>(resp);
        // The fallback sets only Message, so every other property keeps its default and a non-null
        // object does not mean the session was found.
        return result ?? new CheckoutResultResponse { Message = "Unknown session" };
    }

    public async Task<ZohoPlanListResponse> GetZohoPlansAsync(string productCode)
    {
        var resp = await _http.GetAsync($"products/zoho-plans/{Uri.EscapeDataString(productCode)}");
        var result = await ReadResultAsync<ZohoPlanListResponse>(resp);
        return result ?? new ZohoPlanListResponse { Success = false, Message = "Failed to fetch Zoho plans" };
    }

    public async Task<CheckoutResponse> CreateZohoCheckoutSessionAsync(ZohoCheckoutRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/checkout/zoho/create", request);
        var result = await ReadResultAsync<CheckoutResponse>(resp);
        return result ?? new CheckoutResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<CheckoutResultResponse?> GetZohoCheckoutResultAsync(string hostedPageId)
    {
        // Same lookup as GetCheckoutResultAsync but keyed by hosted page id, with the same
        // Message-only fallback.
        var resp = await _http.GetAsync($"api/v1/checkout/zoho/result?hosted_page_id={Uri.EscapeDataString(hostedPageId)}");
        var result = await ReadResultAsync<CheckoutResultResponse>(resp);
        return result ?? new CheckoutResultResponse { Message = "Unknown session" };
    }

    public async Task<PortalLinkResponse> RequestPortalLinkAsync(PortalLinkRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/request-portal-link", request);
        var result = await ReadResultAsync<PortalLinkResponse>(resp);
        return result ?? new PortalLinkResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<PortalLinkResponse> RequestZohoPortalLinkAsync(PortalLinkRequest request)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/license/request-zoho-portal-link", request);
        var result = await ReadResultAsync<PortalLinkResponse>(resp);
        return result ?? new PortalLinkResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<PortalLinkResponse> RequestMyPortalLinkAsync(string accessToken)
    {
        // Bodyless POST authorized by token, like GetMyPortalSessionAsync; only the endpoint and
        // the response type differ.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/license/request-my-portal-link");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        var result = await ReadResultAsync<PortalLinkResponse>(resp);
        return result ?? new PortalLinkResponse { Success = false, Message = "Invalid response from server" };
    }

    public async Task<PortalLinkResponse> RequestMyZohoPortalLinkAsync(string accessToken)
    {
        // Same shape as RequestMyPortalLinkAsync, aimed at the Zoho portal-link endpoint.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/license/request-my-zoho-portal-link");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        var result = await ReadResultAsync<PortalLinkResponse>(resp);
        return result ?? new PortalLinkResponse { Success = false, Message = "Invalid response from server" };
    }
}
