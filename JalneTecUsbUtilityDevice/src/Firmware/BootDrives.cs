/*
 * Finds UF2 boot loader drives by scanning mount roots for an INFO_UF2.TXT and reading its
 * Board-ID line. Find walks the roots that Roots yields and keeps each one that Read accepts. On
 * Windows, Roots yields removable drives that are ready; on other systems it yields the
 * subdirectories of fixed mount bases.
 */
using System.Diagnostics.CodeAnalysis;
namespace JalneTec.UsbUtility.Device.Firmware;

/// <summary>A drive in boot loader mode: "RPI-RP2" or "RP2350".</summary>
public sealed record BootDrive(string Path, string BoardId);

/// <summary>
/// Finds boot drives by their INFO_UF2.TXT; the file names the board.
/// On Linux the desktop usually auto-mounts under /media/$USER/.
/// </summary>
public static class BootDrives {
    public static IReadOnlyList<BootDrive> Find() {
        var found = new List<BootDrive>();
        foreach (string root in Roots()) {
            BootDrive? drive = Read(root);
            if (drive != null) found.Add(drive);
        }
        return found;
    }

    /// <summary>
    /// Returns null when the file is missing or an I/O or access error occurs. The Board-ID is the
    /// trimmed text after the first colon of the first matching line, so "Board-ID: RPI-RP2" gives
    /// "RPI-RP2". A file with no such line still yields a drive, with an empty BoardId.
    /// </summary>
    public static BootDrive? Read(string root) {
        try {
            string info = System.IO.Path.Combine(root, "INFO_UF2.TXT");
            if (!File.Exists(info)) return null;
            // Splitting into at most two parts keeps any later colons inside the value.
            string boardId = File.ReadLines(info)
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2 && parts[0].Trim().Equals("Board-ID", StringComparison.OrdinalIgnoreCase))
                .Select(parts => parts[1].Trim())
                .FirstOrDefault() ?? "";
            return new BootDrive(root, boardId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    private static IEnumerable<string> Roots() {
        if (OperatingSystem.IsWindows()) {
            foreach (var drive in DriveInfo.GetDrives())
                if (drive.DriveType == DriveType.Removable && drive.IsReady) yield return drive.RootDirectory.FullName;
            yield break;
        }
        string user = Environment.UserName;
        // Only immediate subdirectories are yielded, so /media can yield the per-user folder
        // itself as a root; Read rejects it unless it holds INFO_UF2.TXT.
        string[] bases = OperatingSystem.IsMacOS() ? ["/Volumes"] : [$"/media/{user}", $"/run/media/{user}", "/media", "/mnt"];
        foreach (string baseDir in bases) {
            string[] dirs;
            // A base that is missing or unreadable adds no roots, and the scan goes on with the
            // next base.
            try { dirs = Directory.Exists(baseDir) ? Directory.GetDirectories(baseDir) : []; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { dirs = []; }
            foreach (string dir in dirs) yield return dir;
        }
    }
}
