using System.Globalization;
using System.Text.RegularExpressions;

namespace JalneTec.UsbUtility.Device.Firmware;

/// <summary>
/// A firmware version, "major.minor.patch" with an optional leading "v" and an optional
/// prerelease suffix ("-beta.1"), ordered as semantic versions are.
/// </summary>
public sealed record FirmwareVersion(int Major, int Minor, int Patch, string? Prerelease) : IComparable<FirmwareVersion> {
    private static readonly Regex Pattern =
        new(@"^[vV]?(\d{1,9})\.(\d{1,9})\.(\d{1,9})(?:-([0-9A-Za-z.-]+))?(\+[0-9A-Za-z.-]+)?$");

    // The prerelease suffixes that are published releases; any other suffix ("-dev", git
    // describe's "-3-gabc1234", "-dirty") marks a build of its own.
    private static readonly Regex ReleaseSuffix = new(@"^(alpha|beta|rc)(\.?\d+)?$", RegexOptions.IgnoreCase);

    /// <summary>The version in <paramref name="text"/>, or null when it is not one.</summary>
    public static FirmwareVersion? Parse(string? text) {
        Match m = Pattern.Match(text?.Trim() ?? "");
        if (!m.Success) return null;
        return new FirmwareVersion(Number(m.Groups[1]), Number(m.Groups[2]), Number(m.Groups[3]),
            m.Groups[4].Success ? m.Groups[4].Value : null);
    }

    /// <summary>Whether the version is not a plain release: unreadable, or a development build's suffix.</summary>
    public static bool IsDevelopment(string version) {
        Match m = Pattern.Match(version.Trim());
        return !m.Success || m.Groups[5].Success || (m.Groups[4].Success && !ReleaseSuffix.IsMatch(m.Groups[4].Value));
    }

    /// <summary>Whether <paramref name="candidate"/> is a later version than the installed one.</summary>
    public static bool IsNewer(FirmwareVersion? candidate, string installed)
        => candidate is not null && Parse(installed) is { } current && candidate.CompareTo(current) > 0;

    public int CompareTo(FirmwareVersion? other) {
        if (other is null) return 1;
        int c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0 || Prerelease == other.Prerelease) return c;
        // A release ranks above its prereleases; prereleases compare part by part, numbers as numbers
        // and below words.
        if (Prerelease is null) return 1;
        if (other.Prerelease is null) return -1;
        string[] a = Prerelease.Split('.'), b = other.Prerelease.Split('.');
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) {
            bool an = int.TryParse(a[i], out int x), bn = int.TryParse(b[i], out int y);
            c = an && bn ? x.CompareTo(y) : an ? -1 : bn ? 1 : string.CompareOrdinal(a[i], b[i]);
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
    }

    public override string ToString() => $"v{Major}.{Minor}.{Patch}" + (Prerelease is null ? "" : "-" + Prerelease);

    private static int Number(Group g) => int.Parse(g.Value, CultureInfo.InvariantCulture);
}
