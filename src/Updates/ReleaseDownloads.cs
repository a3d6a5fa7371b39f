using System.Text.Json.Serialization;

namespace QuaveLio.Cli.Updates;

/// <summary>Per-channel installer artifact URLs.</summary>
internal sealed record ReleaseDownloads(
    [property: JsonPropertyName("windows_x64")] string WindowsX64,
    [property: JsonPropertyName("windows_arm64")] string WindowsArm64,
    [property: JsonPropertyName("macos_x64")] string MacosX64,
    [property: JsonPropertyName("macos_arm64")] string MacosArm64,
    [property: JsonPropertyName("linux_x64_deb")] string LinuxX64Deb,
    [property: JsonPropertyName("linux_x64_rpm")] string LinuxX64Rpm,
    [property: JsonPropertyName("linux_arm64_deb")] string LinuxArm64Deb,
    [property: JsonPropertyName("linux_arm64_rpm")] string LinuxArm64Rpm);
