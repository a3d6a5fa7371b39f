// Stand-in, for tests and local tries only, for three outside services the CLI talks to:
//  - the Portal: api/cli/config (discovery) and every CliApiRoutes route, backed by PortalState;
//  - its Azure AD B2C sign-in (SignInStandIn): authorize answers an auto-submitting form, token
//    issues unsigned tokens for one fixed stand-in user;
//  - the release download site (ReleaseSite), reached through a small CONNECT relay so that the
//    standard HTTPS_PROXY setting routes the CLI's fixed manifest address here.
// One HTTPS listener on 127.0.0.1 with a self-signed certificate made at start; its PEM is written
// to --cert-out for SSL_CERT_FILE.
//   dotnet run --project stubs/PortalStub -- --port 5443 --cert-out /tmp/pelvora-stub.pem
//       [--proxy-port 5480] [--release-tag v1.1.0] [--config-missing apiScope,cliClientId]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PortalStub;

var options = args.Select((a, i) => (a, i)).Where(p => p.a.StartsWith("--") && p.i + 1 < args.Length)
    .ToDictionary(p => p.a[2..], p => args[p.i + 1]);
var port = int.Parse(options.GetValueOrDefault("port", "5443"));
var certificate = CreateCertificate();
File.WriteAllText(options.GetValueOrDefault("cert-out", "pelvora-stub.pem"), certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
var app = builder.Build();

var signIn = new SignInStandIn(
    options.GetValueOrDefault("config-missing", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
var portal = new PortalState(Path.Combine(AppContext.BaseDirectory, "stub-data.json"));
var release = new ReleaseSite(options.GetValueOrDefault("release-tag"));

app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    if (path.StartsWith("/api/cli/", StringComparison.OrdinalIgnoreCase) && path != "/api/cli/config"
        && !signIn.IsIssued(context.Request.Headers.Authorization.ToString()))
    {
        await PortalState.Error(StatusCodes.Status401Unauthorized, "unauthorized", "A valid bearer token is required.")
            .ExecuteAsync(context);
        return;
    }

    await next(context);
});

signIn.Map(app);
portal.Map(app);
release.Map(app);

if (options.TryGetValue("proxy-port", out var proxyPort))
{
    _ = RelayAsync(int.Parse(proxyPort), port);
}

app.Start();
Console.WriteLine($"Portal stand-in listening on https://localhost:{port}");
app.WaitForShutdown();

static X509Certificate2 CreateCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("cli-downloads.example");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
}

// Answers "CONNECT host:port" by tunnelling to this stand-in's own HTTPS port, whatever the host.
static async Task RelayAsync(int proxyPort, int httpsPort)
{
    var listener = new TcpListener(IPAddress.Loopback, proxyPort);
    listener.Start();
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    if (await stream.ReadAsync(one) == 0) return;
                    head.Append((char)one[0]);
                }

                if (!head.ToString().StartsWith("CONNECT ", StringComparison.Ordinal))
                {
                    await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                    return;
                }

                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var tunnel = upstream.GetStream();
                await Task.WhenAny(stream.CopyToAsync(tunnel), tunnel.CopyToAsync(stream));
            }
        });
    }
}
