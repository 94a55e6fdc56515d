// Stand-in for the BriveRen license server, which cannot be reached here. It answers every endpoint
// that BriveRen.Client's LicenseApiClient calls with the refusal that the endpoint's response can carry
// (Success = false / IsValid = false and a message). It holds no licenses, customers, prices or
// sessions, so it never activates, validates or issues anything. Usage: LicenseServer <port>
using BriveRen.Shared.DTOs;

var port = int.Parse(args[0]);
var app = RefusingLicenseServer.Create(port);
Console.WriteLine($"Refusing license server stand-in on http://127.0.0.1:{port}/");
app.Run();

public static class RefusingLicenseServer
{
    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        const string NoAccount = "No customer account for this sign-in.";
        var license = app.MapGroup("api/v1/license");
        license.MapPost("activate", (ActivationRequest r) => Activation($"License key '{r.LicenseKey}' is not known."));
        license.MapPost("activate-by-serial", (SerialActivationRequest r) => Activation($"Serial number '{r.SerialNumber}' is not known."));
        license.MapPost("activate-auto", (AutoActivateRequest r) => Activation($"{NoAccount} No license of '{r.ProductCode}' to activate."));
        license.MapPost("deactivate", (DeactivationRequest r) => Activation($"License key '{r.LicenseKey}' is not activated on this machine."));
        license.MapPost("validate", (ValidationRequest r) => new ValidationResponse { IsValid = false, Message = $"License key '{r.LicenseKey}' is not known." });
        license.MapPost("heartbeat", (HeartbeatRequest r) => new HeartbeatResponse { Message = $"No network seat is held for '{r.LicenseKey}'." });
        license.MapPost("release", (ReleaseRequest r) => new HeartbeatResponse { Message = $"No network seat is held for '{r.LicenseKey}'." });
        license.MapGet("info/{licenseKey}", (string licenseKey) => Results.NotFound());
        license.MapGet("subscription-lookup", (string email) => new SubscriptionLookupResponse { Provider = "none", Message = $"No subscription for '{email}'." });
        license.MapGet("my-licenses", () => new CustomerLicensesResponse { Message = NoAccount });
        license.MapPost("portal", (PortalRequest r) => new PortalResponse { Message = $"No subscription for license key '{r.LicenseKey}'." });
        license.MapPost("my-portal", () => new PortalResponse { Message = NoAccount });
        license.MapPost("request-portal-link", (PortalLinkRequest r) => new PortalLinkResponse { Message = $"No customer with email '{r.Email}'." });
        license.MapPost("request-zoho-portal-link", (PortalLinkRequest r) => new PortalLinkResponse { Message = $"No customer with email '{r.Email}'." });
        license.MapPost("request-my-portal-link", () => new PortalLinkResponse { Message = NoAccount });
        license.MapPost("request-my-zoho-portal-link", () => new PortalLinkResponse { Message = NoAccount });
        app.MapGet("customer/licenses", (string email) => new CustomerLicensesResponse { Message = $"No licenses for '{email}'." });
        app.MapGet("products/prices/{productCode}", (string productCode) => new PriceListResponse { Message = $"No prices for product '{productCode}'." });
        app.MapGet("products/zoho-plans/{productCode}", (string productCode) => new ZohoPlanListResponse { Message = $"No Zoho plans for product '{productCode}'." });
        app.MapPost("api/v1/checkout/create", (CheckoutRequest r) => new CheckoutResponse { Message = $"Price '{r.StripePriceId}' is not offered for product '{r.ProductCode}'." });
        app.MapGet("api/v1/checkout/result", (string session_id) => new CheckoutResultResponse { Message = $"No checkout session '{session_id}'." });
        app.MapPost("api/v1/checkout/zoho/create", (ZohoCheckoutRequest r) => new CheckoutResponse { Message = $"Plan '{r.PlanCode}' is not offered for product '{r.ProductCode}'." });
        app.MapGet("api/v1/checkout/zoho/result", (string hosted_page_id) => new CheckoutResultResponse { Message = $"No Zoho checkout '{hosted_page_id}'." });
        return app;
    }

    private static ActivationResponse Activation(string message) => new() { Success = false, Message = message };
}
