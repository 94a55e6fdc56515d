/*
 * Licence and purchase operations, most of which forward to apiClient: deactivating the stored
 * licence, listing a customer's licences, listing prices, and creating checkout or portal sessions
 * whose URLs are handed back. Failed responses become null or empty results rather than
 * exceptions. Only GetMyLicensesAsync fetches an access token first and passes it along.
 */
using BriveRen.Client.Models;
using BriveRen.Shared;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client;

public partial class LicenseManager : ILicenseManager, IDisposable
{
    public async Task<ActivationResult> DeactivateAsync()
    {
        // With no stored licence this returns a failed result without contacting the server;
        // otherwise it delegates to the overload that takes the key.
        LicenseInfo? license = GetLocalLicense();
        if (license == null)
        {
            return new ActivationResult
            {
                Success = false,
                Message = ResourceStrings.LookupString(12072)
            };
        }
        return await DeactivateAsync(license.LicenseKey);
    }

    public async Task<string?> GetSubscriptionPortalUrlAsync(string licenseKey)
    {
        var request = new PortalRequest { LicenseKey = licenseKey };
        var response = await apiClient.CreatePortalSessionAsync(request);
        // A failed portal response yields null, so callers must check before opening the URL.
        return response.Success ? response.PortalUrl : null;
    }

    public async Task<CustomerLicensesResponse> GetMyLicensesAsync()
    {
        // The token has to be obtained before the request, because it is passed as that request's
        // argument.
        string token = await GetAccessTokenAsync();
        return await apiClient.GetMyLicensesAsync(token);
    }

    public async Task<CustomerLicensesResponse> GetCustomerLicensesAsync(string customerEmail)
    {
        return await apiClient.GetCustomerLicensesAsync(customerEmail);
    }

    public async Task<List<StripePriceInfo>?> GetAvailablePricesAsync(string productCode)
    {
        var response = await apiClient.GetPricesAsync(productCode);
        // On failure this returns an empty list rather than null; null can come back only when a
        // successful response carries null Prices.
        return response.Success ? response.Prices : new List<StripePriceInfo>();
    }

    public async Task<string?> GetCheckoutUrlAsync(
    string productCode,
    string stripePriceId,
    string customerEmail,
    string? customerName = null)
    {
        var request = new CheckoutRequest
        {
            ProductCode = productCode,
            StripePriceId = stripePriceId,
            CustomerEmail = customerEmail,
            CustomerName = customerName
        };
        var response = await apiClient.CreateCheckoutSessionAsync(request);
        // Like the portal call, a server-reported failure yields null instead of a URL.
        return response.Success ? response.CheckoutUrl : null;
    }

    public async Task<CheckoutResultResponse?> GetCheckoutResultAsync(string sessionId)
    {
        return await apiClient.GetCheckoutResultAsync(sessionId);
    }

    public async Task<CheckoutResultResponse?> GetZohoCheckoutResultAsync(string hostedpageId)
    {
        return await apiClient.GetZohoCheckoutResultAsync(hostedpageId);
    }
}
