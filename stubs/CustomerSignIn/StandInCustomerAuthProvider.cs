// Stand-in for customer sign-in with Microsoft Entra External ID through MSAL (MsalCustomerAuthProvider),
// which opens a browser and reaches Microsoft's servers; neither is possible here. Interactive sign-in
// signs in the customer whose email this provider was given, as a user completing the browser sign-in
// would; given no email it answers as a user who cancels. Its tokens are random strings that no server
// accepts. Sign-out forgets the token.
using System.Security.Cryptography;
using BriveRen.Client.Auth;

namespace BriveRen.Stubs;

public class StandInCustomerAuthProvider : ICustomerAuthProvider
{
    private readonly string? _email;
    private string? _token;

    public StandInCustomerAuthProvider(string? email) => _email = email;

    public Task<string?> AcquireTokenSilentAsync(CancellationToken cancellationToken = default) => Task.FromResult(_token);

    public Task<string?> AcquireTokenInteractiveAsync(CancellationToken cancellationToken = default)
    {
        if (_email != null)
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        return Task.FromResult(_token);
    }

    public Task SignOutAsync()
    {
        _token = null;
        return Task.CompletedTask;
    }

    public bool IsSignedIn => _token != null;

    public string? CurrentUserEmail => _token != null ? _email : null;
}
