namespace BriveRen.Client.Auth;

/// <summary>
/// Provides Entra External ID access tokens for the signed-in customer.
/// Uses Microsoft.Identity.Client (MSAL) for token acquisition.
/// </summary>
public interface ICustomerAuthProvider
{
    /// <summary>Acquires an access token silently (from cache or refresh token).</summary>
    Task<string?> AcquireTokenSilentAsync(CancellationToken cancellationToken = default);

    /// <summary>Acquires an access token interactively (opens browser for sign-in).</summary>
    Task<string?> AcquireTokenInteractiveAsync(CancellationToken cancellationToken = default);

    /// <summary>Signs out the current customer.</summary>
    Task SignOutAsync();

    /// <summary>Whether there is an active, signed-in customer session.</summary>
    bool IsSignedIn { get; }

    /// <summary>The signed-in customer's email, or null.</summary>
    string? CurrentUserEmail { get; }
}
