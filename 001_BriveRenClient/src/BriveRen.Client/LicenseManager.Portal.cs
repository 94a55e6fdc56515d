/*
 * Portal helpers for the license manager fetch plan lists, subscription lookups and portal URLs
 * through apiClient, then hand any URL found to a caller-supplied openPortal callback instead of
 * opening it directly. Token-based calls first fetch an access token via GetAccessTokenAsync, and
 * the bool-returning helpers report whether a URL was opened.
 */
using BriveRen.Shared;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client
{
    public partial class LicenseManager : ILicenseManager, IDisposable
    {
        private async Task<List<ZohoPlanInfo>> LoadZohoPlansAsync(string productCode)
        {
            var response = await apiClient.GetZohoPlansAsync(productCode);
            // A failed response yields an empty list rather than null, so callers can enumerate
            // the result without checks.
            return response.Success ? response.Plans : new List<ZohoPlanInfo>();
        }

        private async Task<SubscriptionLookupResponse> LookupSubscriptionAsync(string email, Func<string, Task> openPortal)
        {
            var lookup = await apiClient.CheckSubscriptionProviderAsync(email);
            // The portal opens only when the lookup succeeded, the provider matches the resource
            // string and a URL exists; the lookup is returned either way.
            if (lookup.Success && lookup.Provider == ResourceStrings.LookupString(11913) && !string.IsNullOrEmpty(lookup.PortalUrl))
                await openPortal(lookup.PortalUrl);
            return lookup;
        }

        private async Task<bool> OpenPortalSessionAsync(Func<string, Task> openPortal)
        {
            var token = await GetAccessTokenAsync();
            var session = await apiClient.GetMyPortalSessionAsync(token);
            // False means no portal was opened, because the session failed or had no URL.
            if (!session.Success || string.IsNullOrEmpty(session.PortalUrl)) return false;
            await openPortal(session.PortalUrl);
            return true;
        }

        private async Task<bool> OpenSubscriptionUrlAsync(string key, Func<string, Task> openPortal)
        {
            var url = await GetSubscriptionPortalUrlAsync(key);
            if (string.IsNullOrEmpty(url)) return false;
            await openPortal(url);
            return true;
        }

        private async Task<bool> NavigateSubscriptionPortalAsync(string key, Func<string, Task> openPortal)
        {
            var url = await GetSubscriptionPortalUrlAsync(key);
            if (string.IsNullOrEmpty(url)) return false;
            await openPortal(url);
            return true;
        }

        private async Task<PortalLinkResponse> RequestPortalLinkAsync()
        {
            var token = await GetAccessTokenAsync();
            return await apiClient.RequestMyPortalLinkAsync(token);
        }

        private async Task<PortalLinkResponse> RequestZohoPortalLinkAsync()
        {
            var token = await GetAccessTokenAsync();
            return await apiClient.RequestMyZohoPortalLinkAsync(token);
        }
    }
}
