/*
 * Signs customers in through an MSAL public client and returns ID tokens. The constructor checks
 * the options, picks a redirect URI and builds a single client whose account cache every member
 * reads. Silent sign-in returns null when no account is cached or MSAL demands interaction, so
 * callers can fall back to the interactive call. Sign-out removes all cached accounts, after which
 * IsSignedIn is false and CurrentUserEmail is null.
 */
using System.Runtime.InteropServices;
using BriveRen.Client.Models;
using Microsoft.Identity.Client;

namespace BriveRen.Client.Auth;

/// <summary>
/// Desktop app customer authentication via Microsoft Entra External ID (CIAM).
/// Opens a browser to authenticate and signs in silently when a cached account exists.
/// </summary>
public class MsalCustomerAuthProvider : ICustomerAuthProvider
{
    private readonly IPublicClientApplication _app;
    private readonly string[] _scopes;

    public MsalCustomerAuthProvider(LicenseManagerOptions options)
    {
        if (string.IsNullOrEmpty(options.B2CClientId))
            throw new ArgumentException("B2CClientId is required.", nameof(options));
        if (string.IsNullOrEmpty(options.B2CAuthority))
            throw new ArgumentException("B2CAuthority is required.", nameof(options));

        // A null scope list becomes an empty array, so the acquire calls never receive null.
        _scopes = options.B2CScopes ?? Array.Empty<string>();

        var redirectUri = options.B2CRedirectUri;
        if (string.IsNullOrEmpty(redirectUri))
            redirectUri = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? $"msaldesktop{options.B2CClientId}://auth"
                : "http://localhost";

        var builder = PublicClientApplicationBuilder
            .Create(options.B2CClientId)
            .WithAuthority(options.B2CAuthority, true)
            .WithRedirectUri(redirectUri);

        // On macOS, configure a keychain access group for the token cache.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            builder.WithIosKeychainSecurityGroup("TEAM_ID_PLACEHOLDER.io.example.license-manager");
        }

        _app = builder.Build();
    }

    public async Task<string?> AcquireTokenInteractiveAsync(CancellationToken cancellationToken = default)
    {
        var result = await _app
            .AcquireTokenInteractive(_scopes)
            .WithUseEmbeddedWebView(false)
            .ExecuteAsync(cancellationToken);

        return result.IdToken;
    }

    public async Task<string?> AcquireTokenSilentAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _app.GetAccountsAsync();
        // Only the first cached account is tried; any others are ignored.
        var account = accounts.FirstOrDefault();
        if (account == null) return null;

        try
        {
            var result = await _app
                .AcquireTokenSilent(_scopes, account)
                .ExecuteAsync(cancellationToken);

            return result.IdToken;
        }
        catch (MsalUiRequiredException)
        {
            return null; // Interactive sign-in needed
        }
    }

    public async Task SignOutAsync()
    {
        var accounts = await _app.GetAccountsAsync();
        foreach (var account in accounts)
        {
            await _app.RemoveAsync(account);
        }
    }

    /// <summary>
    /// Blocks the caller until the account query completes.
    /// </summary>
    public bool IsSignedIn =>
        _app.GetAccountsAsync().GetAwaiter().GetResult().Any();

    public string? CurrentUserEmail
    {
        get
        {
            var accounts = _app.GetAccountsAsync().GetAwaiter().GetResult();
            return accounts.FirstOrDefault()?.Username;
        }
    }
}
