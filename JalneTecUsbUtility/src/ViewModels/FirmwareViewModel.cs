using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.Firmware;
using JalneTec.UsbUtility.Device.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// The device's firmware, offering the published releases for its board
/// and installing one: on an interface that is running, or onto the boot
/// drive of a board that is already in its boot loader.
/// </summary>
[Bindable]
public sealed partial class FirmwareViewModel : ObservableObject
{
    /// <summary>How long an interface can take to start its new firmware and come back.</summary>
    static readonly TimeSpan ComeBackTimeout = TimeSpan.FromSeconds(60);

    readonly MainViewModel main;
    DeviceViewModel? device;                     // null when in the boot loader
    readonly BootDrive? drive;                   // null when it is a device
    readonly FirmwareCatalog catalog;
    readonly FirmwareUpdater updater = new();
    readonly ILogger log = AppLog.For<FirmwareViewModel>();
    readonly string board;                       // this interface's board name
    IReadOnlyList<FirmwareRelease> releases = Array.Empty<FirmwareRelease>();

    public FirmwareViewModel(MainViewModel main, DeviceViewModel device,
        FirmwareCatalog catalog)
    {
        this.main = main;
        this.device = device;
        this.catalog = catalog;
        board = device.Board;
        DeviceText = device.Name + " · serial " + device.Serial;
        InstalledText = "Firmware " + device.FirmwareVersion;
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => CanInstall);
    }

    /// <summary>An interface in its boot loader (the RPI-RP2 or RP2350 drive).</summary>
    public FirmwareViewModel(MainViewModel main, BootDrive drive, FirmwareCatalog catalog)
    {
        this.main = main;
        this.drive = drive;
        this.catalog = catalog;
        // An unrecognised boot drive leaves the board empty, which matches no release asset.
        board = FirmwareCatalog.BoardForBootDrive(drive.BoardId) ?? "";
        DeviceText = drive.BoardId + " drive at " + drive.Path;
        InstalledText = "In its boot loader, no firmware running";
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => CanInstall);
    }

    /// <summary>The interface the dialog is for, or what the boot drive is.</summary>
    [ObservableProperty] public partial string DeviceText { get; private set; }

    /// <summary>"This interface", or "This board", for whichever dialog is up.</summary>
    public string TargetTitle => device is null ? "This board" : "This interface";

    /// <summary>The firmware the interface is running right now.</summary>
    [ObservableProperty] public partial string InstalledText { get; private set; }

    /// <summary>Whether a newer release is available for the interface.</summary>
    [ObservableProperty] public partial string DeviceStatusText { get; private set; } = "Checking for newer firmware…";

    /// <summary>The releases a user can install, newest first.</summary>
    [ObservableProperty] public partial IReadOnlyList<string> ReleaseChoices { get; private set; } = Array.Empty<string>();

    public bool HasReleases => ReleaseChoices.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedNotes),
        nameof(InstallText), nameof(CanInstall))]
    public partial int SelectedIndex { get; set; } = -1;

    FirmwareRelease? Selected =>
        SelectedIndex >= 0 && SelectedIndex < releases.Count ? releases[SelectedIndex] : null;

    /// <summary>The selected release's notes, as plain text.</summary>
    public string SelectedNotes =>
        Selected is { } release ? ReleaseNotes.ToPlainText(release.Notes) : "";

    public string InstallText => Selected?.Version is { } v ? "Install " + v : "Install";

    public IAsyncRelayCommand InstallCommand { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInstall), nameof(IsIdle))]
    public partial bool IsBusy { get; private set; }

    public bool IsIdle => !IsBusy;

    /// <summary>What an install is doing right now, from the device's reports.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProgress))]
    public partial string ProgressText { get; private set; } = "";

    public bool HasProgress => ProgressText.Length > 0;

    /// <summary>Whether another program on the device is using it.</summary>
    public bool IsProgramActive => device?.IsAnyProgramActive == true;

    public bool CanInstall => !IsBusy && Selected is not null;

    /// <summary>Looks for a release, and looks at this interface.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var all = await catalog.GetReleasesAsync();
            // Only releases that carry an asset for this board, and are not prereleases, are
            // offered; an empty board name from an unknown boot drive can leave none.
            releases = all
                .Where(r => r.AssetFor(board) is not null && !r.Prerelease)
                .ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
                                        System.Text.Json.JsonException)
        {
            DeviceStatusText = "Could not check for newer firmware: " + ex.Message;
            return;
        }
        // Each choice is joined from the version or, failing that, the tag, then the local publish
        // date if known and "latest" on the first entry; null parts are dropped, so one can read
        // "v1.2.0 · Mar 4, 2025 · latest".
        ReleaseChoices = releases.Select((r, i) =>
            string.Join(" · ", new[]
            {
                r.Version?.ToString() ?? r.Tag,
                r.Published?.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture),
                i == 0 ? "latest" : null
            }.Where(s => s is not null))).ToList();
        // HasReleases is computed from ReleaseChoices, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasReleases));
        // The first release is selected by default because the list is taken to be newest first;
        // -1 leaves nothing selected and disables Install.
        SelectedIndex = releases.Count > 0 ? 0 : -1;
        if (device is not null)
        {
            ShowInstalled(device.FirmwareVersion);
        }
        else if (drive is not null)
        {
            // No report from a device in its boot loader; all that is known
            // is what the boot drive says it is.
            string board = FirmwareCatalog.BoardName(this.board);
            DeviceStatusText = releases.Count == 0
                ? "No firmware is published for a board with an " + drive.BoardId + " drive."
                : $"An {drive.BoardId} drive is what a {board} shows in its boot loader. " +
                  "Install puts the " + board + " firmware on it; " +
                  "check that this is that board.";
        }
    }

    void ShowInstalled(string version)
    {
        var latest = releases.FirstOrDefault();
        bool development = FirmwareVersion.IsDevelopment(version);
        InstalledText = development
            ? "Firmware " + version + " (a development build)"
            : "Firmware " + version;
        // A development build is never compared by version; it is only pointed at the latest
        // release.
        DeviceStatusText = latest is null
            ? "No firmware is published for this interface (board \"" + board + "\")."
            : development
                ? $"Not a release; the latest release is {latest.Version}."
                : FirmwareVersion.IsNewer(latest.Version, version)
                    ? $"An update is available: {latest.Version}."
                    : "Up to date.";
    }

    async Task InstallAsync()
    {
        // Nothing happens unless a release is selected and it has an asset for this board.
        if (Selected?.AssetFor(board) is not { } asset) return;
        IsBusy = true;
        // The main view model is told an install is running for the whole download, copy and wait,
        // and the finally block clears it.
        main.IsInstallingFirmware = true;
        // This stays null until the download finishes, which is what the catch filter below relies
        // on.
        byte[]? uf2 = null;
        try
        {
            ProgressText = "Downloading " + asset.Name + "…";
            uf2 = await catalog.DownloadAsync(asset);
            var progress = new Progress<string>(text => ProgressText = text);
            if (device is not null)
            {
                // The device stops answering polls as soon as it reboots into
                // its boot loader.
                var serial = device.Serial;
                // Polling stops before the install so the reboot into the boot loader is not read
                // as a failed or vanished device while the updater still holds it.
                device.StopPolling();
                await updater.InstallAsync(device.Device, uf2, asset.Name, progress);
                ProgressText = "Installing; the interface restarts by itself…";
                DeviceViewModel? back = await WaitForDeviceAsync(
                    d => d.Serial == serial && !ReferenceEquals(d, device));
                if (back is null)
                {
                    ProgressText = "The firmware was copied, but the interface has not " +
                        "come back yet. Unplug it and plug it in again.";
                    return;
                }
                main.SelectedDevice = back;
                device = back;
                OnPropertyChanged(nameof(TargetTitle));
                DeviceText = back.Name + " · serial " + back.Serial;
                ShowInstalled(back.FirmwareVersion);
                ProgressText = "Done: the interface is running firmware " +
                    back.FirmwareVersion + ".";
            }
            else
            {
                // The list is copied before the firmware is written, so that it reflects only the
                // devices present before the board could restart.
                var known = main.Devices.ToList();
                await FirmwareUpdater.CopyAsync(drive!, uf2, asset.Name, progress);
                ProgressText = "Installing; the board starts the firmware by itself…";
                // Only a device absent from the list taken before the copy counts, since a board
                // in its boot loader has no serial to match; any other interface plugged in during
                // the wait would be taken for this one.
                DeviceViewModel? back = await WaitForDeviceAsync(d => !known.Contains(d));
                if (back is null)
                {
                    ProgressText = "The firmware was copied, but the interface has not " +
                        "come back yet. Unplug it and plug it in again.";
                    return;
                }
                main.SelectedDevice = back;
                device = back;
                OnPropertyChanged(nameof(TargetTitle));
                DeviceText = back.Name + " · serial " + back.Serial;
                ShowInstalled(back.FirmwareVersion);
                ProgressText = "Done: the interface is running firmware " +
                    back.FirmwareVersion + ".";
            }
        }
        catch (BootDriveNotFoundException) when (uf2 is not null)
        {
            string path = SaveToDownloads(uf2, asset.Name);
            ProgressText = "The interface is in its boot loader, but its drive " +
                "(RPI-RP2 or RP2350) did not show up here. Copy " + path +
                " onto that drive to finish.";
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Firmware install failed");
            ProgressText = "The update did not go through: " + ex.Message;
            // A refused file or a failed restart leaves the interface running: poll it again.
            device?.StartPolling();
        }
        finally
        {
            // Both flags are cleared on every path, including the early returns when the interface
            // never comes back, so the command and the main window never stay locked.
            IsBusy = false;
            main.IsInstallingFirmware = false;
        }
    }

    /// <summary>
    /// The first device satisfying <paramref name="match"/>, within a limit.
    /// </summary>
    async Task<DeviceViewModel?> WaitForDeviceAsync(Func<DeviceViewModel, bool> match)
    {
        // The deadline uses UTC so local clock changes cannot stretch or cut it short.
        var limit = DateTime.UtcNow + ComeBackTimeout;
        while (DateTime.UtcNow < limit)
        {
            // The check comes after the delay, so even a device that is already listed is only
            // returned after at least half a second; at 500 ms the 60 s limit allows about 120
            // checks.
            await Task.Delay(500);
            if (main.Devices.FirstOrDefault(match) is { } device)
                return device;
        }
        return null;
    }

    /// <summary>A last resort when the boot drive was not seen: the Downloads folder.</summary>
    static string SaveToDownloads(byte[] uf2, string name)
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, uf2);
        return path;
    }

    /// <summary>
    /// CanInstall depends on both the selection and IsBusy, so the command has to re-query on
    /// either change.
    /// </summary>
    partial void OnSelectedIndexChanged(int value) => InstallCommand.NotifyCanExecuteChanged();
    partial void OnIsBusyChanged(bool value) => InstallCommand.NotifyCanExecuteChanged();

    partial void OnProgressTextChanged(string value)
    {
        // Clearing the text is not logged, only the steps themselves.
        if (value.Length > 0)
            log.LogInformation("Firmware ({Target}): {Step}", DeviceText, value);
    }
}

/// <summary>A problem as a row: its text, severity, and an icon.</summary>
[Bindable]
public sealed class HealthRow(HealthProblem problem)
{
    public HealthProblem Problem { get; } = problem;
    public string Text => Problem.Text;
    public bool IsInfo => Problem.Severity == HealthSeverity.Info;
    public bool IsWarning => Problem.Severity == HealthSeverity.Warning;
    public bool IsError => Problem.IsError;
    /// <summary>
    /// Anything that is not Info, whether a warning or an error, counts as an alert.
    /// </summary>
    public bool IsAlert => !IsInfo;

    /// <summary>"Note", "Warning" or "Error", as a small text beside the icon.</summary>
    public string SeverityText => IsInfo ? "Note" : IsWarning ? "Warning" : "Error";
}
