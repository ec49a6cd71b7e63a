namespace Latch.Core.Diagnostics;

/// <summary>
/// One release, as described by the manifest an organisation may host. The manifest is
/// optional, and nothing here fetches it.
/// </summary>
public sealed record ReleaseManifest(string Version, string? Url = null, string? Notes = null);

/// <summary>
/// Compares the version a machine is running with the one its organisation says is current.
///
/// <para><b>Latch does not update itself.</b> A tool that replaces its own binary is a tool
/// an IT department cannot tell apart from whatever else replaces its binaries, and cannot
/// push through Intune, pin to a version, or roll back. An update is the same admin action
/// as the first deployment - a new MSI, sent the same way - and Latch's part is to notice
/// that its machine fell behind and say so.</para>
///
/// <para>What this must never do is <i>fail because</i> it cannot check: no manifest, or
/// one that cannot be read, simply yields no message.</para>
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// True when the manifest's version is strictly newer than the installed one.
    ///
    /// <para>Versions are compared component-wise, missing components counting as zero. A
    /// version that cannot be read in at least two components - or at all - is not "newer":
    /// garbage in a manifest must not be able to light up every machine.</para>
    /// </summary>
    public static bool IsNewer(string available, string installed)
    {
        // Both sides must parse; an unreadable version on either side makes the answer "not newer"
        // rather than an error.
        var a = Parse(available);
        var i = Parse(installed);
        if (a is null || i is null) return false;

        for (var k = 0; k < MaxComponents; k++)
        {
            // The first differing component decides; later components are never consulted, so 2.0
            // beats 1.99.99.99.
            if (a[k] != i[k]) return a[k] > i[k];
        }
        // Equal versions fall through here: only strictly newer counts.
        return false;
    }

    /// <summary>
    /// The message to surface when the manifest is ahead of this machine, or null when
    /// this machine is current (or the manifest tells us nothing usable).
    /// </summary>
    public static string? Describe(ReleaseManifest? manifest, string installed)
    {
        // A null manifest and an unparseable version both end here, so a missing or bad manifest
        // yields no message instead of a failure.
        if (manifest is null || !IsNewer(manifest.Version, installed)) return null;

        var message = $"A newer Latch is available: {manifest.Version} (this machine has {installed}). " +
                      "Latch does not update itself: deploy the MSI the way you deployed this one.";
        // Url and Notes are optional; blank values are left out rather than leaving a stray space
        // or empty parentheses.
        if (!string.IsNullOrWhiteSpace(manifest.Url)) message += $" {manifest.Url}";
        if (!string.IsNullOrWhiteSpace(manifest.Notes)) message += $" ({manifest.Notes})";
        return message;
    }

    private const int MaxComponents = 4;

    /// <summary>
    /// Dotted numeric components, or null when the string is not a version at all.
    /// <c>0.9.0.0</c> style - two to four components - is what MSIs and .NET both speak;
    /// anything with a letter in it (a git describe, a branch name, "dev") is refused
    /// rather than guessed at.
    /// </summary>
    private static int[]? Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var parts = version.Split('.');
        // One component ("7") or more than four is refused, so the fixed-length array in the
        // caller can never be overrun.
        if (parts.Length is < 2 or > MaxComponents) return null;

        // Unfilled slots stay zero, which is what makes missing components count as zero.
        var numbers = new int[MaxComponents];
        for (var k = 0; k < parts.Length; k++)
        {
            // TryParse also refuses letters and values past int range; negatives are refused
            // separately because TryParse accepts a leading minus sign.
            if (!int.TryParse(parts[k], out var n) || n < 0) return null;
            numbers[k] = n;
        }
        return numbers;
    }
}
