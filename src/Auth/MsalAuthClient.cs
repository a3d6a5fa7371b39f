/*
 * Builds an MSAL public client for one Azure AD B2C tenant and profile, binds its user token cache
 * to persistent storage keyed by the profile, and offers interactive sign-in, silent token renewal
 * and sign-out. The constructor is private, so instances come only from CreateAsync, which wires
 * the cache before any token call. Silent acquisition returns null rather than throwing when no
 * usable cached session exists, letting callers fall back to the interactive flow.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace QuaveLio.Cli.Auth;

public sealed class MsalAuthClient
{
    private readonly TenantConfig _tenant;
    private readonly string _profileKey;
    private readonly IPublicClientApplication _app;
    private readonly MsalCacheHelper _cacheHelper;

    private MsalAuthClient(TenantConfig tenant, string profileKey, IPublicClientApplication app, MsalCacheHelper cacheHelper)
    {
        _tenant = tenant;
        _profileKey = profileKey;
        _app = app;
        _cacheHelper = cacheHelper;
    }

    public TenantConfig Tenant => _tenant;
    public string ProfileKey => _profileKey;

    public static async Task<MsalAuthClient> CreateAsync(TenantConfig tenant, string profileKey)
    {
        var authority = tenant.Instance
            + tenant.Domain.Replace("b2clogin.com", "onmicrosoft.com")
            + "/" + tenant.CliPolicyId;

        var app = PublicClientApplicationBuilder
            .Create(tenant.CliClientId)
            .WithB2CAuthority(authority)
            .WithRedirectUri("http://localhost")
            .Build();

        var cacheHelper = await TokenCacheStorage.CreateAsync(profileKey);
        // Registering the cache makes accounts and refresh tokens survive across CLI runs; without
        // it silent acquisition only sees this process's sign-ins.
        cacheHelper.RegisterCache(app.UserTokenCache);

        return new MsalAuthClient(tenant, profileKey, app, cacheHelper);
    }

    public async Task<AuthenticationResult?> AcquireTokenInteractiveAsync(CancellationToken ct)
    {
        var scopes = new[] { _tenant.ApiScope, "openid", "offline_access" };
        return await _app
            .AcquireTokenInteractive(scopes)
            .WithSystemWebViewOptions(new SystemWebViewOptions
            {
                HtmlMessageSuccess = "<html><body style=\"font-family:sans-serif;padding:2rem\"><h2>Signed in to QuaveLio CLI.</h2><p>You can close this window.</p></body></html>",
                HtmlMessageError = "<html><body style=\"font-family:sans-serif;padding:2rem\"><h2>Sign-in failed.</h2><p>See the terminal for details.</p></body></html>"
            })
            .ExecuteAsync(ct);
    }

    public async Task<AuthenticationResult?> AcquireTokenSilentAsync(CancellationToken ct)
    {
        // Only the first cached account is used; any others are ignored.
        var account = (await _app.GetAccountsAsync()).FirstOrDefault();
        if (account is null)
            return null;

        try
        {
            var scopes = new[] { _tenant.ApiScope, "openid", "offline_access" };
            return await _app.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
        }
        catch (MsalUiRequiredException)
        {
            // MSAL needs user interaction here, so null tells the caller to sign in interactively.
            return null;
        }
    }

    public async Task SignOutAsync()
    {
        // Removing every account clears the registered persistent cache too.
        foreach (var account in await _app.GetAccountsAsync())
        {
            await _app.RemoveAsync(account);
        }
    }

    public async Task<IAccount?> GetSignedInAccountAsync()
    {
        return (await _app.GetAccountsAsync()).FirstOrDefault();
    }

    public Task<IEnumerable<IAccount>> GetAccountsAsync() => _app.GetAccountsAsync();
}
