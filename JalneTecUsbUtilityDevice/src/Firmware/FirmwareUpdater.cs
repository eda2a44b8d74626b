/*
 * Installs UF2 firmware on a monitor interface by rebooting it into its boot loader and copying
 * the image onto the mass-storage drive that appears. InstallAsync records the drive paths already
 * present and asks the device to reboot. It then polls the device's status until it stops
 * answering, polls the drive finder for a path not seen before, and hands that drive to CopyAsync.
 * The drive finder, drive timeout and poll interval can be injected; they default to
 * BootDrives.Find, 30 s and 250 ms, and the poll interval also paces the leave check.
 */
using JalneTec.UsbUtility.Device.Protocol;

namespace JalneTec.UsbUtility.Device.Firmware;

public sealed class FirmwareUpdater {
    /// <summary>
    /// Fixed limit for the device to drop off the bus after the reboot request; it does not follow
    /// the injectable drive timeout.
    /// </summary>
    private static readonly TimeSpan LeaveTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<IReadOnlyList<BootDrive>> findDrives;
    private readonly TimeSpan driveTimeout;
    private readonly TimeSpan pollInterval;

    public FirmwareUpdater(Func<IReadOnlyList<BootDrive>>? findDrives = null, TimeSpan? driveTimeout = null,
        TimeSpan? pollInterval = null) {
        this.findDrives = findDrives ?? BootDrives.Find;
        this.driveTimeout = driveTimeout ?? TimeSpan.FromSeconds(30);
        this.pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
    }

    /// <summary>Restarts the interface into its boot loader, waits for the drive, copies the UF2.</summary>
    public async Task<BootDrive> InstallAsync(
        MonitorDevice device, byte[] uf2, string fileName,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default) {
        if (!Uf2.IsUf2(uf2)) throw new InvalidDataException($"{fileName} is not a UF2 file");

        // Taken before the reboot so that an already-mounted boot drive is not mistaken for the
        // new one. Paths compare case-insensitively, so E:\ and e:\ match.
        HashSet<string> before = findDrives().Select(d => d.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        progress?.Report("Restarting the interface into its boot loader…");
        // RebootToBootloader blocks, so it runs on the thread pool; a false result means there is
        // no reset interface.
        if (!await Task.Run(device.RebootToBootloader, cancellationToken).ConfigureAwait(false))
            throw new NotSupportedException("this interface has no reset interface to restart it into its boot loader");

        // Poll the device until it stops answering: it has left the bus to reboot.
        if (!await LeftTheBusAsync(device, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("the interface did not restart into its boot loader");

        progress?.Report("Waiting for its boot drive…");
        BootDrive drive = await WaitForDriveAsync(before, cancellationToken).ConfigureAwait(false);

        await CopyAsync(drive, uf2, fileName, progress, cancellationToken).ConfigureAwait(false);
        return drive;
    }

    /// <summary>
    /// Copies the UF2 onto the boot drive; the chip flashes it and reboots.
    /// </summary>
    public static async Task CopyAsync(BootDrive drive, byte[] uf2, string fileName,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default) {
        // Checked again because CopyAsync is public and can be called directly with any drive.
        if (!Uf2.IsUf2(uf2)) throw new InvalidDataException($"{fileName} is not a UF2 file");
        progress?.Report($"Copying {fileName} to {drive.Path}…");
        await Task.Run(() => Copy(uf2, System.IO.Path.Combine(drive.Path, fileName)), cancellationToken)
            .ConfigureAwait(false);
    }

    private static void Copy(byte[] uf2, string target) {
        try {
            // WriteThrough and the explicit flush push the image to the drive instead of leaving
            // it in the OS cache.
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.WriteThrough);
            output.Write(uf2);
            output.Flush(flushToDisk: true);
        }
        // The chip reboots once the image has landed, so an I/O error after the whole image is in
        // the file, or with the drive already gone, is not a failed copy.
        catch (IOException) when (File.Exists(target) && new FileInfo(target).Length == uf2.Length
                                  || !Directory.Exists(Path.GetDirectoryName(target))) {
        }
    }

    /// <summary>
    /// Returns true at the first status call that throws a disconnect, disposed or monitor error.
    /// Returns false if the device still answers after LeaveTimeout; at 250 ms polling that allows
    /// about 20 attempts at most.
    /// </summary>
    private async Task<bool> LeftTheBusAsync(MonitorDevice device, CancellationToken cancellationToken) {
        DateTime limit = DateTime.UtcNow + LeaveTimeout;
        while (DateTime.UtcNow < limit) {
            // The delay comes first so the device has time to act on the reboot before the first
            // probe; cancellation throws out of the loop.
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            try {
                await Task.Run(device.GetStatus, cancellationToken).ConfigureAwait(false);
            }
            catch (DeviceDisconnectedException) {
                return true;
            }
            catch (ObjectDisposedException) {
                return true;
            }
            catch (MonitorException) {
                return true;
            }
        }
        return false;
    }

    private async Task<BootDrive> WaitForDriveAsync(HashSet<string> before, CancellationToken cancellationToken) {
        DateTime limit = DateTime.UtcNow + driveTimeout;
        while (DateTime.UtcNow < limit) {
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            // The first drive whose path was absent from the snapshot wins; its BoardId is not
            // checked.
            BootDrive? drive = findDrives().FirstOrDefault(d => !before.Contains(d.Path));
            if (drive != null) return drive;
        }
        // TotalSeconds is printed with no decimals, so the default timeout reads "30 s".
        throw new BootDriveNotFoundException(
            $"no boot drive (RPI-RP2 or RP2350) appeared within {driveTimeout.TotalSeconds:0} s");
    }
}

public sealed class BootDriveNotFoundException : Exception {
    public BootDriveNotFoundException(string message)
        : base(message) {
    }
}
