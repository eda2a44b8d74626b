/*
 * Tracks the USB devices a scanner reports and keeps them in Devices in ordinal serial order. Only
 * the selected device polls, and a selected device that is unplugged is reselected if it returns
 * within thirty seconds. Scanner events can arrive on other threads, so each handler posts its
 * work through the UI dispatcher and the collection and properties change only there. A background
 * loop looks for boards in their boot loader every two seconds, open failures become Problem text
 * or an offer to add a Linux USB rule, and startup and user update checks share one running task.
 * Dispose stops the boot-drive loop, then disposes the devices and the scanner.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.Firmware;
using JalneTec.UsbUtility.Services;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// The main window: the connected devices, the selected one, boards waiting in their boot loader,
/// problems opening devices, and app updates.
/// </summary>
[Bindable]
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>How long a selected device that went away is reselected when it comes back.</summary>
    private static readonly TimeSpan ReturnWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// AllowUsbAccessAsync compares Problem with this text after waiting; if it still matches,
    /// nothing has replaced it, because a device arrival clears Problem and a new error overwrites
    /// it.
    /// </summary>
    private const string StillOpeningText = "USB access allowed; opening the device…";

    private readonly DeviceScanner scanner;
    private readonly IUiDispatcher ui;
    private readonly IUpdates? updates;
    private readonly ISerialPortNames? serialPortNames;
    private readonly ILogger log = AppLog.For<MainViewModel>();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The running or last update check; CheckAsync hands back the same task while it is
    /// unfinished, so a startup check and a user's click share one download.
    /// </summary>
    private Task<UpdateCheck>? checking;
    /// <summary>
    /// Serial of the selected device that was unplugged and the UTC deadline for reselecting it;
    /// cleared when it comes back or when the user picks a device.
    /// </summary>
    private (string Serial, DateTime Until)? returning;
    /// <summary>
    /// True only while SelectForUser is assigning SelectedDevice, so OnSelectedDeviceChanged can
    /// tell that code's selections from the user's own.
    /// </summary>
    private bool selectingForUser;
    /// <summary>
    /// The last scan error message that was logged, so a failure repeating every scan is logged
    /// once while Problem is still set each time.
    /// </summary>
    private string? lastScanError;
    /// <summary>
    /// Vendor and product ids from the last permission failure; AllowUsbAccessAsync adds its rule
    /// for these.
    /// </summary>
    private (ushort VendorId, ushort ProductId)? permissionFor;

    /// <summary>Create the view model and start watching for devices.</summary>
    public MainViewModel(DeviceScanner scanner, IUiDispatcher ui, string? problem = null, IUpdates? updates = null,
        ISerialPortNames? serialPortNames = null)
    {
        this.serialPortNames = serialPortNames;
        this.scanner = scanner;
        this.ui = ui;
        this.updates = updates;
        Problem = problem;
        // Shows "Version dev" when there is no updates service.
        VersionText = "Version " + (updates?.CurrentVersion ?? "dev");
        RestartToUpdateCommand = new RelayCommand(() => this.updates?.ApplyAndRestart());
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync, () => CanCheckForUpdates);

        // Startup check whose result shows only through UpdateText; the task is not awaited.
        if (updates is not null)
            _ = CheckAsync();

        if (scanner is not null)
        {
            // Handlers are attached before Start, so events raised once scanning begins reach
            // them.
            scanner.DeviceArrived += OnDeviceArrived;
            scanner.DeviceRemoved += OnDeviceRemoved;
            scanner.DeviceFailed += OnDeviceFailed;
            scanner.ScanFailed += OnScanFailed;
            scanner.Start();
            // Runs until Dispose cancels stop.
            _ = WatchBootDrivesAsync(stop.Token);
        }
    }

    /// <summary>The connected devices, sorted by serial number.</summary>
    public ObservableCollection<DeviceViewModel> Devices { get; } = new();

    /// <summary>A board waiting in its boot loader, if any.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBootDrive), nameof(BootDriveText))]
    public partial BootDrive? BootDrive { get; private set; }

    /// <summary>Whether firmware is being installed on the boot drive.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBootDrive))]
    public partial bool IsInstallingFirmware { get; set; }

    /// <summary>Whether to show the boot drive.</summary>
    public bool HasBootDrive => BootDrive is not null && !IsInstallingFirmware;

    /// <summary>What to say about the boot drive.</summary>
    public string BootDriveText
    {
        get
        {
            BootDrive? drive = BootDrive;
            if (drive is null)
                return "";
            return $"A board is in its boot loader: the {drive.BoardId} drive at {drive.Path}. It needs firmware to show up here.";
        }
    }

    private async Task WatchBootDrivesAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Find runs on the thread pool; of the drives found, only the first is shown.
                var drives = await Task.Run(BootDrives.Find, cancellationToken);
                BootDrive? found = drives.FirstOrDefault();
                // Logs and assigns only when the result differs from the current BootDrive by its
                // equality, so finding the same drive each cycle does not log again.
                ui.Post(() =>
                {
                    if (found != BootDrive)
                    {
                        if (found is not null)
                            log.LogInformation("Boot drive {BoardId} at {Path}", found.BoardId, found.Path);
                        BootDrive = found;
                    }
                });
                // Cancellation during Find or this delay throws OperationCanceledException, which
                // ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>The app's version, for the window.</summary>
    public string VersionText { get; }

    /// <summary>Apply a downloaded update and restart.</summary>
    public IRelayCommand RestartToUpdateCommand { get; }

    /// <summary>Offers a downloaded update; empty when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate))]
    public partial string UpdateText { get; set; } = "";

    /// <summary>Whether an update is ready.</summary>
    public bool HasUpdate => !string.IsNullOrEmpty(UpdateText);

    /// <summary>Check for updates now.</summary>
    public IAsyncRelayCommand CheckForUpdatesCommand { get; }

    /// <summary>Whether this copy can check for updates.</summary>
    public bool CanCheckForUpdates => updates is not null;

    /// <summary>The result of the last update check the user asked for.</summary>
    [ObservableProperty]
    public partial string UpdateStatusText { get; private set; } = "";

    /// <summary>The device shown; only it is polled.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial DeviceViewModel? SelectedDevice { get; set; }

    /// <summary>What went wrong finding or opening devices, if anything.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    public partial string? Problem { get; set; }

    /// <summary>Whether any device is connected.</summary>
    public bool HasDevices => Devices.Count > 0;

    /// <summary>Whether no device is connected.</summary>
    public bool HasNoDevices => Devices.Count == 0;

    /// <summary>Whether exactly one device is connected.</summary>
    public bool HasOneDevice => Devices.Count == 1;

    /// <summary>Whether more than one device is connected.</summary>
    public bool HasSeveralDevices => Devices.Count > 1;

    /// <summary>Whether a device is selected.</summary>
    public bool HasSelection => SelectedDevice is not null;

    /// <summary>Whether there is a problem to show.</summary>
    public bool HasProblem => !string.IsNullOrEmpty(Problem);

    /// <summary>Whether a device was found that Linux does not let this app open, and a rule can be added for it.</summary>
    [ObservableProperty]
    public partial bool NeedsUsbPermission { get; set; }

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancel first so the boot-drive loop stops before the devices and scanner go away.
        stop.Cancel();
        foreach (DeviceViewModel device in Devices)
            device.Dispose();
        scanner?.Dispose();
    }

    private Task<UpdateCheck> CheckAsync()
    {
        Task<UpdateCheck>? running = checking;
        if (running is not null && !running.IsCompleted)
            return running;

        // Callers reach this only with an updates service: the constructor checks it, and the
        // command's CanExecute is CanCheckForUpdates.
        IUpdates updates = this.updates!;
        checking = Task.Run(async () =>
        {
            // ConfigureAwait(false) keeps the download off the UI thread, so UpdateText is set
            // through ui.Post.
            UpdateCheck check = await updates.CheckAndDownloadAsync().ConfigureAwait(false);
            if (check is not null && check.Outcome == UpdateOutcome.Ready && check.Version is { } version)
                ui.Post(() => UpdateText = "Restart to update to " + version);
            return check;
        });
        return checking;
    }

    private async Task CheckForUpdatesAsync()
    {
        UpdateStatusText = "Checking for updates…";
        // Awaits the shared task, so a check already running from startup is reused rather than
        // started again.
        UpdateCheck check = await CheckAsync();
        log.LogInformation("Update check: {Outcome} {Version} {Error}", check.Outcome, check.Version, check.Error);
        // Any other outcome shows the check's error message.
        UpdateStatusText = check.Outcome switch
        {
            UpdateOutcome.UpToDate => "This is the latest version.",
            UpdateOutcome.Ready => "Version " + check.Version + " is downloaded. Restart to update to it.",
            UpdateOutcome.NotInstalled => "This copy was not set up by the installer, so it cannot update itself. Get the latest from vendor.example.",
            _ => "Could not check for updates: " + check.Error,
        };
    }

    private void SelectForUser(DeviceViewModel? device)
    {
        // The assignment runs OnSelectedDeviceChanged synchronously while the flag is set; finally
        // clears it even if that throws.
        selectingForUser = true;
        try
        {
            SelectedDevice = device;
        }
        finally
        {
            selectingForUser = false;
        }
    }

    private void OnDeviceArrived(object? sender, MonitorDevice device)
    {
        ui.Post(() =>
        {
            var added = new DeviceViewModel(device, ui, serialPortNames);
            int index = 0;
            // Finds the first device whose serial is not ordinally less. With serials A1, B2, C3,
            // adding B0 stops at index 1, giving A1, B0, B2, C3; an equal serial goes before the
            // existing one.
            while (index < Devices.Count && string.CompareOrdinal(Devices[index].Serial, added.Serial) < 0)
                index++;
            Devices.Insert(index, added);

            var info = device.Info;
            log.LogInformation(
                "Device arrived: {Name} serial {Serial} USB {VendorId:X4}:{ProductId:X4} at {Key}, firmware {Firmware} board {Board} protocol {Protocol}, {Ports} DMX ports, {Hosts} serial ports, capabilities {Capabilities}",
                info.DisplayName, info.SerialNumber, device.VendorId, device.ProductId, device.Key, info.FirmwareVersion,
                info.Board, info.ProtocolVersion, info.PortCount, info.HostCount, info.Capabilities);

            // An arrival clears any earlier problem and hides the permission offer.
            Problem = null;
            NeedsUsbPermission = false;

            // A returning device within its window takes the selection back; otherwise a new
            // device is selected only when nothing is.
            if (returning is { } back && back.Serial == added.Serial && DateTime.UtcNow < back.Until)
            {
                returning = null;
                SelectForUser(added);
            }
            else if (SelectedDevice is null)
            {
                SelectForUser(added);
            }

            DeviceCountChanged();
        });
    }

    private void OnDeviceRemoved(object? sender, MonitorDevice device)
    {
        ui.Post(() =>
        {
            // A device that was never added is ignored.
            DeviceViewModel? removed = Devices.FirstOrDefault(d => d.Device == device);
            if (removed is null)
                return;

            log.LogInformation("Device removed: {Name} serial {Serial}", removed.Name, removed.Serial);
            bool wasSelected = SelectedDevice == removed;
            // Removed at time t, the device is reselected if it arrives again before t plus thirty
            // seconds.
            if (wasSelected)
                returning = (removed.Serial, DateTime.UtcNow + ReturnWindow);
            Devices.Remove(removed);
            // Moves the selection to the first remaining device, or null; going through
            // SelectForUser keeps returning from being cleared.
            if (wasSelected)
                SelectForUser(Devices.FirstOrDefault());
            // Disposed after the selection change, so StopPolling has already run on it as the old
            // value.
            removed.Dispose();
            DeviceCountChanged();
        });
    }

    private void OnDeviceFailed(object? sender, DeviceScanError error)
    {
        ui.Post(() =>
        {
            log.LogWarning(error.Error, "Could not open device {VendorId:X4}:{ProductId:X4}: {Message}",
                error.VendorId, error.ProductId, error.Error.Message);

            if (error.Error is DevicePermissionException)
            {
                // Recorded so AllowUsbAccessAsync knows which ids to add a rule for.
                permissionFor = (error.VendorId, error.ProductId);
                // If the rule can be added from the app, the offer is shown; otherwise the text
                // carries the command to run by hand.
                if (UdevRule.CanInstall)
                {
                    Problem = "Found a USB Interface, but Linux does not let this app open it yet. Allow USB access adds a rule for it (once; it asks for your password).";
                    NeedsUsbPermission = true;
                    return;
                }
                Problem = "Found a USB Interface, but Linux does not let this app open it yet. To allow it, run this in a terminal: "
                    + UdevRule.ManualCommand(error.VendorId, error.ProductId);
                return;
            }

            // Any other failure shows the ids in four-digit hex with the error message.
            Problem = $"Found a device ({error.VendorId:X4}:{error.ProductId:X4}) but could not read it: {error.Error.Message}";
        });
    }

    [RelayCommand]
    private async Task AllowUsbAccessAsync()
    {
        // Does nothing unless a permission failure has been recorded.
        if (permissionFor is not { } target)
            return;
        (ushort vendorId, ushort productId) = target;

        // Any other result leaves the offer and the problem text as they were.
        switch (await UdevRule.InstallAsync(vendorId, productId))
        {
            case UdevRuleResult.Installed:
                NeedsUsbPermission = false;
                Problem = StillOpeningText;
                // Gives the device five seconds to open; the replug advice is shown only if no
                // device is listed and Problem is still the waiting text.
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (HasNoDevices && Problem == StillOpeningText)
                    Problem = "USB access is allowed, but the device still did not open. Unplug it and plug it in again.";
                break;
            case UdevRuleResult.Failed:
                // Hides the offer and gives the manual command instead.
                NeedsUsbPermission = false;
                Problem = "Could not add the rule. To allow USB access, run this in a terminal: " + UdevRule.ManualCommand(vendorId, productId);
                break;
        }
    }

    private void OnScanFailed(object? sender, Exception error)
    {
        ui.Post(() =>
        {
            // Logs only when the message changes.
            if (error.Message != lastScanError)
            {
                lastScanError = error.Message;
                log.LogWarning(error, "Could not list the USB devices: {Message}", error.Message);
            }
            Problem = "Could not list the USB devices: " + error.Message;
        });
    }

    /// <summary>
    /// All four count properties are computed from Devices.Count, so each is raised after any add
    /// or remove.
    /// </summary>
    private void DeviceCountChanged()
    {
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasNoDevices));
        OnPropertyChanged(nameof(HasOneDevice));
        OnPropertyChanged(nameof(HasSeveralDevices));
    }

    partial void OnSelectedDeviceChanged(DeviceViewModel? oldValue, DeviceViewModel? newValue)
    {
        // Only the selected device polls: the old one stops, the new one starts.
        oldValue?.StopPolling();
        newValue?.StartPolling();
        // When the user picks a device, the returning one is forgotten so it cannot take the
        // selection back later; clearing the selection keeps it.
        if (newValue is not null && !selectingForUser)
            returning = null;
    }
}
