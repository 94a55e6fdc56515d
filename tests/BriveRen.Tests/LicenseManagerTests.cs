/*
 * Runs each ILicenseManager operation built by LicenseService.Create against the
 * RefusingLicenseServer, whose refusals the tests expect, and checks three things: the refusal
 * reaches the caller as a failed result carrying the server's message, nothing is written to the
 * test's storage directory, and no checkout or portal URL is handed to the opener. xUnit makes a
 * new instance for each test, so each test gets its own temporary directory and its own _opened
 * list; Dispose deletes the directory. A few tests start a one-off HttpListener on another free
 * port to send replies the refusing server never sends.
 */
using System.Net;
using System.Net.Sockets;
using BriveRen.Client;
using BriveRen.Client.Auth;
using BriveRen.Client.Models;
using BriveRen.Client.Resources;
using BriveRen.Client.Services;
using BriveRen.Client.Storage;
using BriveRen.Shared;
using BriveRen.Shared.Crypto;
using BriveRen.Shared.DTOs;
using BriveRen.Stubs;

namespace BriveRen.Tests;

/// <summary>Every licensing job through LicenseService.Create against the refusing license server stand-in.</summary>
public class LicenseManagerTests : IDisposable
{
    /// <summary>
    /// Appears inside several expected server messages, so changing it means changing those strings
    /// too.
    /// </summary>
    private const string Email = "ann@example.com";
    /// <summary>
    /// The signed-in calls report this text alone, and AutoActivateAsync puts it in front of the
    /// product's own refusal.
    /// </summary>
    private const string NoAccount = "No customer account for this sign-in.";
    /// <summary>
    /// A static initialiser starts the server once, on the first use of the class, and every test
    /// instance shares the URL.
    /// </summary>
    private static readonly string ServerUrl = StartServer();
    /// <summary>
    /// The manager is given this directory as StorageDirectory, so NothingStored sees only files
    /// this test's managers wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("briveren-tests").FullName;
    /// <summary>
    /// Holds every URL passed to Open; an empty list proves no checkout or portal page would have
    /// been opened.
    /// </summary>
    private readonly List<string> _opened = new();

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string StartServer()
    {
        var port = FreePort();
        // The static initialiser cannot await, so it blocks until StartAsync completes and the
        // server is listening before ServerUrl is first used.
        RefusingLicenseServer.Create(port).StartAsync().GetAwaiter().GetResult();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// A null offlineKey or hmacKey leaves that feature unconfigured, which is how the tests reach
    /// the "not configured" paths with a plain Create(). AppId "JALVEDEX" is the product name the
    /// server's refusal messages quote back.
    /// </summary>
    private ILicenseManager Create(ICustomerAuthProvider? auth = null, string? offlineKey = null, string? hmacKey = null, string? url = null) =>
        LicenseService.Create(new LicenseManagerOptions
        {
            ServerUrl = url ?? ServerUrl, AppId = "JALVEDEX", StorageDirectory = _dir, OfflineUnlockKey = offlineKey, HmacKey = hmacKey
        }, auth);

    /// <summary>
    /// Records the URL instead of launching a browser, and returns at once.
    /// </summary>
    private Task Open(string url)
    {
        _opened.Add(url);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Directory.GetFiles lists only the top level of the directory, so this checks that no file
    /// was written directly in _dir.
    /// </summary>
    private void NothingStored() => Assert.Empty(Directory.GetFiles(_dir));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ActivateByKey_RefusalReachesCaller_NothingStored()
    {
        var result = await Create().ActivateAsync("KEY-1");
        Assert.False(result.Success);
        Assert.Equal("License key 'KEY-1' is not known.", result.Message);
        Assert.Null(result.License);
        NothingStored();
    }

    [Fact]
    public async Task ActivateBySerial_RefusalReachesCaller_NothingStored()
    {
        var result = await Create().ActivateBySerialAsync("SN-1", "JALVEDEX");
        Assert.False(result.Success);
        Assert.Equal("Serial number 'SN-1' is not known.", result.Message);
        NothingStored();
    }

    [Fact]
    public async Task Validate_RefusedIsInvalid_EmptyKeyAndUnreachableServerThrow()
    {
        var manager = Create();
        var license = await manager.ValidateAsync("KEY-1");
        Assert.False(license.IsValid);
        // A refused validation still returns a license object, marked invalid and stamped with
        // this machine's code.
        Assert.Equal(manager.GetMachineCode(), license.MachineCode);
        NothingStored();
        // A key made only of whitespace is rejected before any request is made.
        await Assert.ThrowsAsync<ArgumentNullException>(() => manager.ValidateAsync(" "));
        // Nothing listens on the fresh port, so the transport error propagates as an exception
        // instead of an invalid license.
        await Assert.ThrowsAsync<HttpRequestException>(() => Create(url: $"http://127.0.0.1:{FreePort()}").ValidateAsync("KEY-1"));
    }

    [Fact]
    public void LocalLicenseAndMachineCode_NoLicenseYet_MachineCodeStable()
    {
        var manager = Create();
        Assert.Null(manager.GetLocalLicense());
        // 64 uppercase hex digits, that is 32 bytes written as hex; a second manager over the same
        // directory computes the same code.
        Assert.Matches("^[0-9A-F]{64}$", manager.GetMachineCode());
        Assert.Equal(manager.GetMachineCode(), Create().GetMachineCode());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LocalLicense_OfAnotherMachineOrWithAlteredSignature_IsNotReturned(bool otherMachine)
    {
        // With otherMachine true, the record names another machine and no HMAC key is set; with
        // false, the machine matches but the HMAC key makes the "altered" signature fail. In both
        // cases GetLocalLicense must return null.
        var manager = Create(hmacKey: otherMachine ? null : "hmac-key");
        var machineCode = manager.GetMachineCode();
        // The storage is built with this manager's machine code so that the manager reads back the
        // same file.
        new FileLicenseStorage(_dir, machineCode).Save(new StoredLicenseData
        {
            LicenseKey = "KEY-1", MachineCode = otherMachine ? "OTHER-MACHINE" : machineCode, Signature = "altered"
        });
        // The license key must not appear as plain text in the single file saved.
        Assert.DoesNotContain("KEY-1", File.ReadAllText(Directory.GetFiles(_dir).Single()));
        Assert.Null(manager.GetLocalLicense());
    }

    [Fact]
    public void OfflineRequest_RoundTripsKeyAndMachineCode_NeedsUnlockKey()
    {
        var manager = Create(offlineKey: "vendor-key");
        // Decoding with the same vendor key that the manager was given must give back the key and
        // this machine's code.
        var request = OfflineUnlockCodeCodec.DecodeActivationRequest(manager.GenerateOfflineActivationRequest("KEY-1"), "vendor-key");
        Assert.Equal("KEY-1", request!.LicenseKey);
        Assert.Equal(manager.GetMachineCode(), request.MachineCode);
        // Without an OfflineUnlockKey, a request cannot be built and the call throws.
        Assert.Throws<InvalidOperationException>(() => Create().GenerateOfflineActivationRequest("KEY-1"));
    }

    [Fact]
    public void PortalLinkToken_CarriesItsCustomer_AlteredIsRefused()
    {
        var issued = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        var token = OfflineUnlockCodeCodec.EncodePortalLinkToken(new PortalLinkTokenPayload
        {
            CustomerId = 42, CustomerEmail = Email, StripeCustomerId = "cus_42", IssuedAt = issued, ExpiresAt = issued.AddHours(1)
        }, "token-key");
        var read = OfflineUnlockCodeCodec.DecodePortalLinkToken(token, "token-key")!;
        Assert.Equal((42, Email, "cus_42", issued, issued.AddHours(1)), (read.CustomerId, read.CustomerEmail, read.StripeCustomerId, read.IssuedAt, read.ExpiresAt));
        // Changes the character at index 40 ('A' becomes 'B', any other character becomes 'A'), so
        // the token always differs from the issued one; the decoder returns null rather than
        // throwing.
        Assert.Null(OfflineUnlockCodeCodec.DecodePortalLinkToken(token[..40] + (token[40] == 'A' ? 'B' : 'A') + token[41..], "token-key"));
    }

    [Fact]
    public void ActivateOffline_RefusesOtherMachineTamperedOtherVendorKeyAndMissingConfig()
    {
        var manager = Create(offlineKey: "vendor-key");
        var payload = new OfflineUnlockPayload { LicenseKey = "KEY-1", MachineCode = "OTHER-MACHINE" };
        var forOtherMachine = OfflineUnlockCodeCodec.Encode(payload, "vendor-key");
        // The same one-character change as for the portal token, applied to a genuine code.
        var tampered = forOtherMachine[..40] + (forOtherMachine[40] == 'A' ? 'B' : 'A') + forOtherMachine[41..];

        // A well-signed code for another machine gets the machine-mismatch message, so the
        // signature is checked first and the machine second. Tampered codes and codes signed with
        // another key both get the invalid message. Without a configured key, even a genuine code
        // gets the short not-configured message.
        Assert.Equal(LicenseStrings.OfflineCodeMachineMismatch, manager.ActivateOffline("KEY-1", forOtherMachine).Message);
        Assert.Equal(LicenseStrings.OfflineCodeInvalid, manager.ActivateOffline("KEY-1", tampered).Message);
        Assert.Equal(LicenseStrings.OfflineCodeInvalid, manager.ActivateOffline("KEY-1", OfflineUnlockCodeCodec.Encode(payload, "other-key")).Message);
        Assert.Equal(LicenseStrings.OfflineNotConfiguredShort, Create().ActivateOffline("KEY-1", forOtherMachine).Message);
        NothingStored();
    }

    [Fact]
    public async Task Deactivate_RefusedByServer_WithoutLocalLicenseFailsLocally()
    {
        var manager = Create();
        // With a key, the server's refusal text comes back unchanged.
        var result = await manager.DeactivateAsync("KEY-1");
        Assert.False(result.Success);
        Assert.Equal("License key 'KEY-1' is not activated on this machine.", result.Message);
        // Without a key and with no stored license, the manager fails with its own resource
        // string, not server text.
        var stored = await manager.DeactivateAsync();
        Assert.False(stored.Success);
        Assert.Equal(ResourceStrings.LookupString(12072), stored.Message);
    }

    [Fact]
    public async Task Heartbeat_SeatRefused_RaisesLicenseLost()
    {
        var manager = Create();
        // TrySetResult ignores later calls, so a heartbeat that raises LicenseLost more than once
        // cannot throw.
        var lost = new TaskCompletionSource<LicenseLostEventArgs>();
        manager.LicenseLost += (_, e) => lost.TrySetResult(e);
        manager.StartHeartbeat("KEY-1", "session-1");
        // WaitAsync caps the wait at 10 seconds. StopHeartbeatAsync then ends the background loop
        // so it does not outlive the test.
        Assert.Equal("No network seat is held for 'KEY-1'.", (await lost.Task.WaitAsync(TimeSpan.FromSeconds(10))).Message);
        await manager.StopHeartbeatAsync();
    }

    [Fact]
    public async Task CustomerLicensesByEmail_Refused()
    {
        var result = await Create().GetCustomerLicensesAsync(Email);
        Assert.False(result!.Success);
        Assert.Equal($"No licenses for '{Email}'.", result.Message);
    }

    [Fact]
    public async Task PricesAndZohoPlans_RefusedAreEmpty()
    {
        var manager = Create();
        // Refused price and plan lists come back empty, not null.
        Assert.Empty((await manager.GetAvailablePricesAsync())!);
        Assert.Empty((await manager.GetZohoPlansAsync())!);
    }

    [Fact]
    public async Task StripeCheckout_PriceReachesServer_RefusedWithoutOpeningBrowser()
    {
        var manager = Create();
        var result = await manager.SubscribeAsync("price_1", Email, Open);
        Assert.False(result.Success);
        Assert.Equal("Price 'price_1' is not offered for product 'JALVEDEX'.", result.Message);
        Assert.Null(await manager.GetCheckoutUrlAsync("JALVEDEX", "price_1", Email));
        Assert.Equal("No checkout session 'cs_1'.", (await manager.WaitForCheckoutAsync("cs_1"))!.Message);
        // A zero timeout returns the timed-out message without polling the server.
        Assert.Equal(SubscriptionMessages.CheckoutTimedOut, (await manager.WaitForCheckoutAsync("cs_1", timeout: TimeSpan.Zero))!.Message);
        Assert.Empty(_opened);
    }

    [Fact]
    public async Task ZohoCheckout_PlanReachesServer_RefusedWithoutOpeningBrowser()
    {
        var manager = Create();
        var result = await manager.SubscribeZohoAsync("plan_1", Email, Open);
        Assert.False(result.Success);
        Assert.Equal("Plan 'plan_1' is not offered for product 'JALVEDEX'.", result.Message);
        Assert.Equal("No Zoho checkout 'hp_1'.", (await manager.GetZohoCheckoutResultAsync("hp_1"))!.Message);
        Assert.Equal(SubscriptionMessages.ZohoCheckoutTimedOut, (await manager.WaitForZohoCheckoutAsync("hp_1", timeout: TimeSpan.Zero))!.Message);
        Assert.Empty(_opened);
    }

    [Fact]
    public async Task Checkouts_WithoutSession_FailWithoutOpeningBrowser()
    {
        // A server that gives a checkout page but no session to follow the payment by
        var url = $"http://127.0.0.1:{FreePort()}/";
        using var server = new HttpListener { Prefixes = { url } };
        server.Start();
        _ = Task.Run(async () =>
        {
            // Answers exactly two requests, one for each subscribe call below, with a success body
            // that has a checkout URL and nothing else.
            for (int i = 0; i < 2; i++)
            {
                var context = await server.GetContextAsync();
                // No status code is set, so HttpListener sends its default 200 with this UTF-8
                // body.
                await context.Response.OutputStream.WriteAsync("{\"success\":true,\"checkoutUrl\":\"https://pay.example/c1\"}"u8.ToArray());
                context.Response.Close();
            }
        });
        var manager = Create(url: url);
        // The two checkout paths report the missing part differently, and neither hands the URL to
        // Open.
        Assert.Equal(SubscriptionMessages.InvalidResponseMissingUrl, (await manager.SubscribeZohoAsync("plan_1", Email, Open)).Message);
        Assert.Equal("Checkout session missing.", (await manager.SubscribeAsync("price_1", Email, Open)).Message);
        Assert.Empty(_opened);
    }

    [Fact]
    public async Task Portals_RefusedWithoutOpeningBrowser()
    {
        var manager = Create();
        Assert.False(await manager.OpenSubscriptionPortalAsync("KEY-1", Open));
        Assert.False(await manager.OpenZohoSubscriptionPortalAsync("KEY-1", Open));
        Assert.Equal($"No subscription for '{Email}'.", (await manager.ManageSubscriptionAsync(Email, Open))!.Message);
        Assert.Equal($"No customer with email '{Email}'.", (await manager.RequestPortalLinkAsync(Email))!.Message);
        Assert.False((await manager.RequestZohoPortalLinkAsync(Email))!.Success);
        Assert.Empty(_opened);
    }

    [Fact]
    public async Task SignInAndOut_CancelledOrNotConfiguredFails()
    {
        // A provider given an email signs in as that customer; one given null behaves as a
        // cancelled sign-in and returns false. A manager with no provider at all throws.
        var manager = Create(new StandInCustomerAuthProvider(Email));
        Assert.True(await manager.SignInCustomerAsync());
        Assert.Equal(Email, manager.CustomerEmail);
        await manager.SignOutCustomerAsync();
        Assert.False(manager.IsCustomerSignedIn);
        Assert.False(await Create(new StandInCustomerAuthProvider(null)).SignInCustomerAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Create().SignInCustomerAsync());
    }

    [Fact]
    public async Task SignedInSelfService_RefusedByServer_NothingStored()
    {
        var manager = Create(new StandInCustomerAuthProvider(Email));
        var auto = await manager.AutoActivateAsync();
        Assert.False(auto.Success);
        // The sign-in succeeds, but the server has no account for it, so each self-service call
        // fails.
        Assert.Equal($"{NoAccount} No license of 'JALVEDEX' to activate.", auto.Message);
        Assert.Equal(NoAccount, (await manager.GetMyLicensesAsync())!.Message);
        Assert.False(await manager.OpenMySubscriptionPortalAsync(Open));
        Assert.Equal(NoAccount, (await manager.RequestMyPortalLinkAsync())!.Message);
        Assert.False((await manager.RequestMyZohoPortalLinkAsync())!.Success);
        // A cancelled sign-in makes AutoActivateAsync throw rather than return a failed result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Create(new StandInCustomerAuthProvider(null)).AutoActivateAsync());
        Assert.Empty(_opened);
        NothingStored();

        // A server that answers 401 with no body, as when the token has expired: the call fails, it does not throw
        var url = $"http://127.0.0.1:{FreePort()}/";
        using var unauthorized = new HttpListener { Prefixes = { url } };
        unauthorized.Start();
        _ = Task.Run(async () =>
        {
            // Answers a single request with 401 and closes the response; GetMyLicensesAsync turns
            // that into a failed result with its own message.
            var context = await unauthorized.GetContextAsync();
            context.Response.StatusCode = 401;
            context.Response.Close();
        });
        Assert.Equal("Failed to fetch licenses", (await Create(new StandInCustomerAuthProvider(Email), url: url).GetMyLicensesAsync())!.Message);
    }
}
