// Stand-in for the Portal's discovery settings and its Azure AD B2C sign-in service. MSAL makes two
// requests: authorize (answered with a form that posts code and state back to the CLI's redirect
// listener) and token (answered with unsigned tokens for one fixed stand-in user).
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace PortalStub;

internal sealed class SignInStandIn(string[] missingSettings)
{
    private const string ClientId = "6f1d2c1e-4b7a-4f43-9a57-2f0f3c8d9e10";
    private const string TenantId = "3c2b1a09-8d7e-4f6a-9b5c-1d2e3f4a5b6c";
    private const string UserId = "9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d";
    private const string Policy = "B2C_1_cli";
    private const string Email = "ada.lovelace@pelvora-stub.example";

    private readonly ConcurrentDictionary<string, string?> _codes = new();
    private readonly ConcurrentDictionary<string, bool> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();

    public bool IsIssued(string authorization) =>
        authorization.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.ContainsKey(authorization[7..]);

    public void Map(WebApplication app)
    {
        app.MapGet("/api/cli/config", (HttpContext context) =>
        {
            var settings = new Dictionary<string, string>
            {
                ["displayName"] = "Pelvora Stub Portal",
                ["authority"] = $"https://{context.Request.Host}/tfp/pelvorastub.onmicrosoft.com/{Policy}",
                ["instance"] = $"https://{context.Request.Host}/tfp/",
                ["domain"] = "pelvorastub.b2clogin.com",
                ["cliClientId"] = ClientId,
                ["cliPolicyId"] = Policy,
                ["apiScope"] = "https://pelvorastub.onmicrosoft.com/portal-api/cli.access",
            };
            var missing = settings.Keys.Where(k => missingSettings.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
            return missing.Count > 0
                ? Results.Json(new { error = "cli_not_configured", missing }, statusCode: StatusCodes.Status503ServiceUnavailable)
                : Results.Json(settings);
        });

        app.MapGet("/api/cli/ping", () => Results.Json(new { status = "ok", user = Email }));

        // Any tenant and policy in the path are accepted, redirect_uri is only checked for being
        // present, and the code comes back at once as a form post whatever response_mode asks;
        // Azure AD B2C rejects an unknown policy or an unregistered redirect URI and shows its
        // sign-in page first.
        app.MapGet("/tfp/{tenant}/{policy}/oauth2/v2.0/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            if (query["client_id"] != ClientId || string.IsNullOrEmpty(query["redirect_uri"]))
            {
                return Results.BadRequest("Unknown client or missing redirect_uri.");
            }

            var code = Guid.NewGuid().ToString("N");
            _codes[code] = query["nonce"];
            var html = "<html><body onload=\"document.forms[0].submit()\">\n"
                + $"<form method=\"post\" action=\"{WebUtility.HtmlEncode(query["redirect_uri"])}\">\n"
                + $"<input type=\"hidden\" name=\"code\" value=\"{code}\"/>\n"
                + $"<input type=\"hidden\" name=\"state\" value=\"{WebUtility.HtmlEncode(query["state"])}\"/>\n"
                + "</form></body></html>";
            return Results.Content(html, "text/html");
        });

        // The PKCE code_verifier is ignored here, whereas Azure AD B2C rejects a code whose
        // verifier does not match the challenge sent to authorize.
        app.MapPost("/tfp/{tenant}/{policy}/oauth2/v2.0/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? nonce = null;
            var granted = form["grant_type"] == "authorization_code"
                ? _codes.TryRemove(form["code"].ToString(), out nonce)
                : form["grant_type"] == "refresh_token" && _refreshTokens.TryRemove(form["refresh_token"].ToString(), out _);
            if (!granted || form["client_id"] != ClientId)
            {
                return Results.Json(new { error = "invalid_grant", error_description = "Unknown code or refresh token." }, statusCode: 400);
            }

            return Results.Json(IssueTokens($"https://{request.Host}/{TenantId}/v2.0/", nonce));
        });
    }

    private Dictionary<string, object> IssueTokens(string issuer, string? nonce)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var common = new Dictionary<string, object>
        {
            ["iss"] = issuer, ["sub"] = UserId, ["aud"] = ClientId, ["iat"] = now, ["nbf"] = now,
            ["exp"] = now + 3600, ["tfp"] = Policy, ["tid"] = TenantId,
        };
        var access = Jwt(new(common)
        {
            ["given_name"] = "Ada", ["family_name"] = "Lovelace", ["emails"] = new[] { Email }, ["scp"] = "cli.access",
        });
        var id = Jwt(new(common) { ["oid"] = UserId, ["name"] = "Ada Lovelace", ["preferred_username"] = Email, ["nonce"] = nonce ?? "" });
        var refresh = Guid.NewGuid().ToString("N");
        _accessTokens[access] = true;
        _refreshTokens[refresh] = true;
        return new()
        {
            ["token_type"] = "Bearer",
            ["access_token"] = access,
            ["expires_in"] = 3600,
            ["refresh_token"] = refresh,
            ["id_token"] = id,
            ["scope"] = "https://pelvorastub.onmicrosoft.com/portal-api/cli.access openid offline_access",
            ["client_info"] = Base64Url(JsonSerializer.Serialize(new { uid = $"{UserId}-{Policy.ToLowerInvariant()}", utid = TenantId })),
        };
    }

    private static string Jwt(Dictionary<string, object> claims) =>
        Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(JsonSerializer.Serialize(claims)) + "." + Base64Url("stand-in");

    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
