// Stand-in for the CLI release download site: latest.json, the installers it lists and
// checksums.txt with their real SHA256, for the tag given with --release-tag (none: no release).
// The installers are small text files, not real packages.
using System.Security.Cryptography;
using System.Text;

namespace PortalStub;

internal sealed class ReleaseSite(string? tag)
{
    private static readonly Dictionary<string, string> Installers = new()
    {
        ["windowsX64"] = "pelvora-cli-windows-x64.msi",
        ["windowsArm64"] = "pelvora-cli-windows-arm64.msi",
        ["macosX64"] = "pelvora-cli-macos-x64.pkg",
        ["macosArm64"] = "pelvora-cli-macos-arm64.pkg",
        ["linuxX64Deb"] = "pelvora-cli-linux-x64.deb",
        ["linuxX64Rpm"] = "pelvora-cli-linux-x64.rpm",
        ["linuxArm64Deb"] = "pelvora-cli-linux-arm64.deb",
        ["linuxArm64Rpm"] = "pelvora-cli-linux-arm64.rpm",
    };

    public void Map(WebApplication app)
    {
        app.MapGet("/cli/latest.json", (HttpRequest request) =>
        {
            if (tag is null) return Results.NotFound();
            var root = $"https://{request.Host}/cli/{tag}/";
            return Results.Json(new
            {
                tagName = tag,
                releaseNotesUrl = root + "notes",
                checksumsUrl = root + "checksums.txt",
                downloads = Installers.ToDictionary(i => i.Key, i => root + i.Value),
            });
        });

        app.MapGet("/cli/{release}/{file}", (string release, string file) =>
        {
            if (release != tag) return Results.NotFound();
            if (file == "notes") return Results.Text($"PELVORA CLI {tag}: stand-in release notes.");
            if (file == "checksums.txt")
            {
                return Results.Text(string.Concat(Installers.Values.Select(name =>
                    $"{Convert.ToHexStringLower(SHA256.HashData(Content(name)))}  {name}\n")));
            }

            return Installers.ContainsValue(file) ? Results.Bytes(Content(file), "application/octet-stream") : Results.NotFound();
        });
    }

    private byte[] Content(string file) => Encoding.UTF8.GetBytes($"Stand-in installer {file} for PELVORA CLI {tag}\n");
}
