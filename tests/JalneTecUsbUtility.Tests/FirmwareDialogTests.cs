/*
 * Drives FirmwareViewModel on the simulated bus and serves release files from a local folder
 * through an in-memory HTTP handler, so no network is used. Each test starts the main view model
 * through a MainWindowTests instance and picks either a running interface or a boot-loader drive.
 * It then calls LoadAsync before running InstallCommand. Dispose tears down the window and deletes
 * any boot-loader drive folders under the user's media folder, because that folder lies outside
 * the temporary root that the window's Dispose removes.
 */
using System.Net;
using JalneTec.UsbUtility.Device.Firmware;
using JalneTec.UsbUtility.ViewModels;

namespace JalneTec.UsbUtility.Tests;

/// <summary>The firmware dialog's jobs through FirmwareViewModel, with the release server's stand-in files.</summary>
[Collection("Simulated bus")]
public sealed class FirmwareDialogTests : IDisposable
{
    /// <summary>A folder BootDrives looks in, where the simulated boot loader puts its drive.</summary>
    private static readonly string Drives = Path.Combine("/run/media", Environment.UserName);

    /// <summary>
    /// Owns the bus setup and its temporary root; its Dispose resets the bus and deletes that root.
    /// </summary>
    private readonly MainWindowTests window = new();

    public void Dispose()
    {
        window.Dispose();
        // These are the drive folders the boot loader may create. Deleting them keeps one test's
        // drive from showing up as a waiting board in the next test.
        foreach (var drive in new[] { "RP2350", "RPI-RP2" })
            if (Directory.Exists(Path.Combine(Drives, drive))) Directory.Delete(Path.Combine(Drives, drive), true);
    }

    /// <summary>Answers every request from the stand-in release folder, by the request's file name.</summary>
    private sealed class ReleaseFolder(Func<string, byte[]?> read) : HttpMessageHandler
    {
        /// <summary>
        /// Only the last path segment picks the file, so every catalog URL resolves into one flat
        /// folder. A null from read becomes 404. Because read runs synchronously here, an exception
        /// it throws propagates straight out of SendAsync to the caller.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(read(Path.GetFileName(request.RequestUri!.AbsolutePath)) is { } bytes
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Cuts the build output path at its '/tests/' segment to reach the repository root. If that
    /// segment is absent, IndexOf returns -1 and the range throws.
    /// </summary>
    private static readonly string Releases = Path.Combine(
        AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf("/tests/", StringComparison.Ordinal)], "stubs", "firmware-releases");

    /// <summary>
    /// With no reader given, every request is read from the releases folder, and a missing file
    /// makes ReadAllBytes throw instead of answering 404.
    /// </summary>
    private static FirmwareCatalog Catalog(Func<string, byte[]?>? read = null)
        => new(new HttpClient(new ReleaseFolder(read ?? (name => File.ReadAllBytes(Path.Combine(Releases, name))))));

    [Fact]
    public async Task ListsTheReleasesAndInstallsOnARunningInterface()
    {
        var main = window.Start(bootRoot: Drives);
        var device = MainWindowTests.Until(() => main.SelectedDevice, d => d is not null)!;
        // Left at its initial SelectedIndex, the install below picks the first choice, v1.4.0.
        var firmware = new FirmwareViewModel(main, device, Catalog());
        await firmware.LoadAsync();

        // Two releases, newest first. The device runs 1.3.0, so v1.4.0 is marked latest and
        // offered as an update.
        Assert.Equal(2, firmware.ReleaseChoices.Count);
        Assert.StartsWith("v1.4.0 · ", firmware.ReleaseChoices[0]);
        Assert.EndsWith(" · latest", firmware.ReleaseChoices[0]);
        Assert.StartsWith("v1.3.0 · ", firmware.ReleaseChoices[1]);
        Assert.Equal("An update is available: v1.4.0.", firmware.DeviceStatusText);
        // Notes come out as plain text: markdown bullets turn into '•' and bold markers are
        // removed.
        Assert.Contains("• ", firmware.SelectedNotes);
        Assert.DoesNotContain("**", firmware.SelectedNotes);

        await firmware.InstallCommand.ExecuteAsync(null);
        Assert.Equal("Done: the interface is running firmware 1.4.0.", firmware.ProgressText);
        Assert.Equal("1.4.0", main.SelectedDevice!.FirmwareVersion);
        Assert.Equal("Up to date.", firmware.DeviceStatusText);

        // A second install in the same dialog goes to the interface that came back.
        firmware.SelectedIndex = 1;
        // The device re-enumerated after the first install, so this second install shows the view
        // model follows the interface that came back, not the one passed to its constructor.
        await firmware.InstallCommand.ExecuteAsync(null);
        Assert.Equal("Done: the interface is running firmware 1.3.0.", firmware.ProgressText);
        Assert.Equal("1.3.0", main.SelectedDevice!.FirmwareVersion);
    }

    [Fact]
    public async Task InstallsOnABoardWaitingInItsBootLoader()
    {
        // inBootLoader: 1 makes the board appear only as a drive under Drives, so the view model
        // is built on that drive instead of on a device.
        var main = window.Start(inBootLoader: 1, bootRoot: Drives);
        var drive = MainWindowTests.Until(() => main.BootDrive, d => d is not null)!;
        Assert.True(main.HasBootDrive);
        var firmware = new FirmwareViewModel(main, drive, Catalog());
        await firmware.LoadAsync();
        Assert.StartsWith("An RP2350 drive is what a Pico 2 shows", firmware.DeviceStatusText);
        Assert.Equal("This board", firmware.TargetTitle);

        // Once installed, the board comes back as a running interface; the target title switches
        // and HasBootDrive goes false.
        await firmware.InstallCommand.ExecuteAsync(null);
        Assert.Equal("Done: the interface is running firmware 1.4.0.", firmware.ProgressText);
        Assert.Equal("1.4.0", main.SelectedDevice!.FirmwareVersion);
        Assert.Equal("This interface", firmware.TargetTitle);
        MainWindowTests.Until(() => main.HasBootDrive, has => !has);
    }

    [Fact]
    public async Task AnUnreachableServerOrAFileThatIsNotUf2ChangesNothing()
    {
        var main = window.Start(bootRoot: Drives);
        var device = MainWindowTests.Until(() => main.SelectedDevice, d => d is not null)!;
        // The reader throws for every request, so LoadAsync has to catch the HttpRequestException
        // and show its message in the status text.
        var unreachable = new FirmwareViewModel(main, device, Catalog(_ => throw new HttpRequestException("Connection refused")));
        await unreachable.LoadAsync();
        Assert.Equal("Could not check for newer firmware: Connection refused", unreachable.DeviceStatusText);
        Assert.False(unreachable.HasReleases);

        var firmware = new FirmwareViewModel(main, device,
            Catalog(name => name.EndsWith(".uf2") ? "<html>"u8.ToArray() : File.ReadAllBytes(Path.Combine(Releases, name))));
        await firmware.LoadAsync();
        await firmware.InstallCommand.ExecuteAsync(null);
        Assert.EndsWith("is not a UF2 file", firmware.ProgressText);
        // Nothing changed: no install is in progress, the same device object is selected, the
        // version is still 1.3.0 and no drive was made.
        Assert.False(main.IsInstallingFirmware);
        Assert.Same(device, main.SelectedDevice);
        Assert.Equal("1.3.0", device.FirmwareVersion);
        Assert.False(Directory.Exists(Path.Combine(Drives, "RP2350")));
        var uptime = device.UptimeText;
        // The uptime text still changes, which shows polling of the device continued after the
        // failed install.
        MainWindowTests.Until(() => device.UptimeText, text => text != uptime);
    }
}
