/*
 * Parses release tags into a comparable version made of a numeric major.minor.build core and an
 * optional pre-release label. Versions compare by core first, then a release ranks above its
 * pre-releases, and labels compare ordinally. ToString gives the normalized form without the "v"
 * or build metadata.
 */
using System.Diagnostics.CodeAnalysis;

namespace QuaveLio.Cli.Updates;

/// <summary>
/// A release version parsed from a tag such as "v2.1.0" or "2.1.0-beta.1"; build metadata after
/// "+" is ignored, and a pre-release orders before its release.
/// </summary>
internal sealed class ReleaseVersion : IComparable<ReleaseVersion>
{
    private readonly Version _core;
    private readonly string? _preRelease;

    private ReleaseVersion(Version core, string? preRelease)
    {
        _core = core;
        _preRelease = preRelease;
    }

    public static bool TryParse(string? tag, [NotNullWhen(true)] out ReleaseVersion? version)
    {
        version = null;
        // A null tag gives null text. "v2.1.0+abc" becomes "2.1.0".
        var text = tag?.Trim().TrimStart('v', 'V').Split('+')[0];
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var dash = text.IndexOf('-');
        var preRelease = dash >= 0 ? text[(dash + 1)..] : null;
        // "2.1.0-" fails because its label is empty. Version.TryParse needs at least major.minor,
        // so "2" alone fails too.
        if (!Version.TryParse(dash >= 0 ? text[..dash] : text, out var core) || preRelease is "")
        {
            return false;
        }

        // A missing build number, as in "2.1", is -1 in Version and becomes 0, so "2.1" and
        // "2.1.0" compare equal. A fourth part is dropped.
        version = new ReleaseVersion(new Version(core.Major, core.Minor, Math.Max(core.Build, 0)), preRelease);
        return true;
    }

    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        var byCore = _core.CompareTo(other._core);
        if (byCore != 0) return byCore;
        if (_preRelease is null || other._preRelease is null)
        {
            // If exactly one side has a label, the side without one wins: release versus
            // pre-release gives 1 - 0 = 1. Two releases give 0.
            return (_preRelease is null ? 1 : 0) - (other._preRelease is null ? 1 : 0);
        }

        // Labels compare character by character, so "beta.10" sorts before "beta.2".
        return string.CompareOrdinal(_preRelease, other._preRelease);
    }

    public override string ToString() => _preRelease is null ? _core.ToString() : $"{_core}-{_preRelease}";
}
