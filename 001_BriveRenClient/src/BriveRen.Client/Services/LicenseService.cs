using BriveRen.Client.Auth;
using BriveRen.Client.Http;
using BriveRen.Client.MachineCode;
using BriveRen.Client.Models;
using BriveRen.Client.Storage;

namespace BriveRen.Client.Services;

/// <summary>Creates a <see cref="LicenseManager"/> with its HTTP client, storage, machine code and sign-in.</summary>
public static class LicenseService
{
    /// <summary>
    /// The server is <see cref="LicenseManagerOptions.ServerUrl"/>; the license file goes to
    /// <see cref="LicenseManagerOptions.StorageDirectory"/> or the user's local app-data folder.
    /// Sign-in is <paramref name="auth"/>, else MSAL when <see cref="LicenseManagerOptions.B2CClientId"/> is set.
    /// </summary>
    public static ILicenseManager Create(LicenseManagerOptions options, ICustomerAuthProvider? auth = null)
    {
        var http = new HttpClient { BaseAddress = new Uri(options.ServerUrl.TrimEnd('/') + "/") };
        var machineCodeProvider = new DefaultMachineCodeProvider();
        var directory = options.StorageDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveRen", options.AppId);
        var storage = new FileLicenseStorage(directory, machineCodeProvider.GetMachineCode());
        auth ??= string.IsNullOrEmpty(options.B2CClientId) ? null : new MsalCustomerAuthProvider(options);
        return new LicenseManager(new LicenseApiClient(http), machineCodeProvider, storage, options, auth);
    }
}
