namespace QuaveLio.Cli.Runtime;

/// <summary>
/// Creates HTTP clients that carry no credentials; the system proxy settings
/// (HTTPS_PROXY, NO_PROXY) apply as usual.
/// </summary>
internal static class CliHttpClientFactory
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

    public static HttpClient CreateAnonymous() => CreateAnonymous(DefaultTimeout);

    public static HttpClient CreateAnonymous(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"pelvora/{CliRuntimeInfo.Version}");
        return http;
    }
}
