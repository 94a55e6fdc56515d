/*
 * Console program that drives one ILicenseManager through its client calls in turn and prints each
 * result as JSON. It builds the manager with LicenseService.Create, then runs the local and key
 * jobs and waits on a heartbeat. After that come the email-based subscription jobs, then the
 * signed-in customer jobs, ending with sign-out. Calls that would open a browser get a callback
 * that only prints the URL.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using BriveRen.Client.Models;
using BriveRen.Client.Services;
using BriveRen.Stubs;

// Runs each licensing job of BriveRen.Client once against the license server at the given URL and
// prints what comes back. Usage: BriveRen.Example <server-url> [customer-email]
if (args.Length == 0)
{
    // With no server URL it prints usage to standard error and exits with code 1; a full run
    // returns 0.
    Console.Error.WriteLine("Usage: BriveRen.Example <server-url> [customer-email]");
    return 1;
}

const string Key = "JDX-EXAMPLE-0001";
// The optional second argument replaces the default email used for serial activation, the lookups
// and the sign-in provider.
var email = args.Length > 1 ? args[1] : "customer@example.com";
// AppId serves as the product code, and because StorageDirectory is unset, Create also puts it
// into the license-file folder under local app data.
var manager = LicenseService.Create(new LicenseManagerOptions
{
    ServerUrl = args[0],
    AppId = "JALVEDEX",
    // The vendor's offline key is not shipped with the example: a fresh one each run.
    OfflineUnlockKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
}, new StandInCustomerAuthProvider(email));

// Relaxed escaping leaves characters such as + and non-ASCII letters unescaped in the printed
// JSON.
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
void Print(string job, object? result) => Console.WriteLine($"{job}: {JsonSerializer.Serialize(result, json)}");
// This is given to calls that would open a browser; it only writes the URL and returns a completed
// task.
Task OpenBrowser(string url)
{
    Console.WriteLine($"  open browser: {url}");
    return Task.CompletedTask;
}

Print("Machine code", manager.GetMachineCode());
Print("Local license", manager.GetLocalLicense());
Print("Activate by key", await manager.ActivateAsync(Key));
Print("Activate by serial", await manager.ActivateBySerialAsync("SN-EXAMPLE-0001", "JALVEDEX", email));
Print("Validate", await manager.ValidateAsync(Key));
Print("Offline activation request", manager.GenerateOfflineActivationRequest(Key));
Print("Activate offline", manager.ActivateOffline(Key, "not-an-unlock-code"));
Print("Deactivate key", await manager.DeactivateAsync(Key));
Print("Deactivate stored license", await manager.DeactivateAsync());

// TrySetResult ignores any raise after the first, so repeated LicenseLost events cannot throw.
var lost = new TaskCompletionSource<LicenseLostEventArgs>();
manager.LicenseLost += (_, e) => lost.TrySetResult(e);
manager.StartHeartbeat(Key, "example-session");
// WaitAsync throws TimeoutException if no LicenseLost arrives within 10 seconds. That exception is
// unhandled, so the program then stops before StopHeartbeatAsync and the later jobs.
Print("Heartbeat: license lost", await lost.Task.WaitAsync(TimeSpan.FromSeconds(10)));
await manager.StopHeartbeatAsync();
Console.WriteLine("Heartbeat stopped, seat released");

Print("Licenses by email", await manager.GetCustomerLicensesAsync(email));
Print("Stripe prices", await manager.GetAvailablePricesAsync());
Print("Zoho plans", await manager.GetZohoPlansAsync());
Print("Stripe checkout URL", await manager.GetCheckoutUrlAsync("JALVEDEX", "price_example", email));
Print("Stripe subscribe", await manager.SubscribeAsync("price_example", email, OpenBrowser));
Print("Stripe checkout result", await manager.GetCheckoutResultAsync("cs_example"));
Print("Zoho subscribe", await manager.SubscribeZohoAsync("plan_example", email, OpenBrowser));
Print("Zoho checkout result", await manager.GetZohoCheckoutResultAsync("hp_example"));
Print("Subscription portal URL", await manager.GetSubscriptionPortalUrlAsync(Key));
Print("Open subscription portal", await manager.OpenSubscriptionPortalAsync(Key, OpenBrowser));
Print("Open Zoho subscription portal", await manager.OpenZohoSubscriptionPortalAsync(Key, OpenBrowser));
Print("Subscription provider", await manager.CheckSubscriptionProviderAsync(email));
Print("Manage subscription", await manager.ManageSubscriptionAsync(email, OpenBrowser));
Print("Portal link email", await manager.RequestPortalLinkAsync(email));
Print("Zoho portal link email", await manager.RequestZohoPortalLinkAsync(email));

// The jobs below need a signed-in customer, and sign-in goes through the provider built from the
// email given to Create.
Print("Sign in", await manager.SignInCustomerAsync());
Print("Signed-in customer", manager.CustomerEmail);
Print("My licenses", await manager.GetMyLicensesAsync());
Print("Auto-activate", await manager.AutoActivateAsync());
Print("Open my subscription portal", await manager.OpenMySubscriptionPortalAsync(OpenBrowser));
Print("My portal link email", await manager.RequestMyPortalLinkAsync());
Print("My Zoho portal link email", await manager.RequestMyZohoPortalLinkAsync());
await manager.SignOutCustomerAsync();
Print("Signed in after sign-out", manager.IsCustomerSignedIn);
return 0;
