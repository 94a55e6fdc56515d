// Stand-in for Zoho's OAuth server (accounts.zoho.com) and the Zoho Analytics rows API
// (analyticsapi.zoho.com), which cannot be reached here. The token endpoint issues a random access
// token, valid for an hour, for a refresh_token grant; the rows endpoint takes a CONFIG form field
// {"columns": {...}} from a caller holding a valid issued token ("Authorization: Zoho-oauthtoken <token>"),
// stores the row and reports it on the console. Usage: ZohoAnalytics <port>; then point
// JALVEDEX_ZOHO_ACCOUNTS_URL and JALVEDEX_ZOHO_ANALYTICS_URL at http://127.0.0.1:<port>
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var app = ZohoAnalyticsStandIn.Create(port, new List<ZohoAnalyticsStandIn.Row>());
Console.WriteLine($"Zoho analytics stand-in on http://127.0.0.1:{port}/");
app.Run();

public static class ZohoAnalyticsStandIn
{
    public record Row(string Workspace, string View, string OrgId, JsonObject Columns);

    public static WebApplication Create(int port, List<Row> rows)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var tokens = new Dictionary<string, DateTime>(); // issued token -> expiry

        app.MapPost("oauth/v2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "refresh_token" || string.IsNullOrEmpty(form["refresh_token"]))
                return Results.BadRequest(new { error = "invalid_request" });
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            lock (tokens) tokens[token] = DateTime.UtcNow.AddSeconds(3600);
            return Results.Ok(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
        });

        app.MapPost("restapi/v2/workspaces/{workspace}/views/{view}/rows", async (string workspace, string view, HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            bool known;
            lock (tokens) known = auth.StartsWith("Zoho-oauthtoken ") && tokens.TryGetValue(auth["Zoho-oauthtoken ".Length..], out var expiry) && DateTime.UtcNow < expiry;
            if (!known)
                return Results.Json(new { status = "failure", data = new { errorCode = 8535, errorMessage = "Invalid OAuth token" } }, statusCode: 401);
            var config = (await request.ReadFormAsync())["CONFIG"].ToString();
            if (config.Length == 0 || JsonNode.Parse(config)?["columns"] is not JsonObject columns)
                return Results.BadRequest(new { status = "failure", data = new { errorMessage = "CONFIG has no columns" } });
            var row = new Row(workspace, view, request.Headers["ZANALYTICS-ORGID"].ToString(), columns);
            int count;
            lock (rows) { rows.Add(row); count = rows.Count; }
            Console.WriteLine($"Stored row {count} in view {view}: {columns.ToJsonString()}");
            return Results.Ok(new { status = "success", summary = "Add row", data = new { addedRows = 1 } });
        });
        return app;
    }
}
