using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using BriveRen.Shared;
using BriveRen.Shared.DTOs;
using BriveRen.Client.Models;

namespace BriveRen.Client
{
    public partial class LicenseManager : ILicenseManager, IDisposable
    {
        private async System.Threading.Tasks.Task<List<ZohoPlanInfo>> LoadZohoPlansAsync(string key)
        {
            var response = await apiClient.GetZohoPlansAsync(key);
            return response.Success ? response.Plans : new List<ZohoPlanInfo>();
        }

        private async System.Threading.Tasks.Task<SubscriptionLookupResponse> LookupSubscriptionAsync(string key, System.Func<string, System.Threading.Tasks.Task> openPortal)
        {
            var lookup = await apiClient.CheckSubscriptionProviderAsync(key);
            if (lookup.Success && lookup.Provider == ResourceStrings.LookupString(11913) && !string.IsNullOrEmpty(lookup.PortalUrl))
                await openPortal(lookup.PortalUrl);
            return lookup;
        }

        private async System.Threading.Tasks.Task<bool> OpenPortalSessionAsync(System.Func<string, System.Threading.Tasks.Task> openPortal)
        {
            var token = await d();
            var session = await apiClient.GetMyPortalSessionAsync(token);
            if (!session.Success || string.IsNullOrEmpty(session.PortalUrl)) return false;
            await openPortal(session.PortalUrl);
            return true;
        }

        private async Task<bool> OpenSubscriptionUrlAsync(string key, System.Func<string, System.Threading.Tasks.Task> openPortal)
        {
            var url = await GetSubscriptionPortalUrlAsync(key);
            if (string.IsNullOrEmpty(url)) return false;
            await openPortal(url);
            return true;
        }

        private async Task<bool> NavigateSubscriptionPortalAsync(string key, System.Func<string, System.Threading.Tasks.Task> openPortal)
        {
            var url = await GetSubscriptionPortalUrlAsync(key);
            if (string.IsNullOrEmpty(url)) return false;
            await openPortal(url);
            return true;
        }

        private async Task<PortalLinkResponse> RequestPortalLinkAsync()
        {
            var token = await d();
            return await apiClient.RequestMyPortalLinkAsync(token);
        }

        private async Task<PortalLinkResponse> RequestZohoPortalLinkAsync()
        {
            var token = await d();
            return await apiClient.RequestMyZohoPortalLinkAsync(token);
        }
    }
}
