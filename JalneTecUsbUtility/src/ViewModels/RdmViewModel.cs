/*
 * Drives RDM work on one device port at a time: it discovers fixtures, reads their info, and keeps
 * each port's fixtures, status line and transport client so switching ports restores earlier
 * results. Every RDM job goes through RunAsync. RunAsync refuses to start while another job runs,
 * sets IsBusy around the job, and turns failures into one status sentence through Describe.
 * ApplyStatus supplies the latest port modes, and UpdateCanUsePort uses them to decide whether the
 * current port may run RDM. That in turn gates discovery and client creation. ChangePort saves the
 * old port's state before loading the new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.Protocol;
using JalneTec.UsbUtility.Device.Rdm;
using Haukcode.Rdm;
using Microsoft.UI.Xaml.Data;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// RDM discovery and fixture access for one port of the device at a time.
/// Found fixtures and the last status line are kept per port.
/// </summary>
[Bindable]
public sealed partial class RdmViewModel : ObservableObject
{
    /// <summary>
    /// One client per port index, created lazily by Client() the first time a job runs on a usable
    /// port, then reused for every later job on that port.
    /// </summary>
    private readonly Dictionary<int, RdmFixtureClient> clients = new();
    // Found fixtures are kept per port so flipping away and back doesn't lose
    // them or need a new discovery sweep.
    private readonly Dictionary<int, List<RdmFixtureViewModel>> fixturesByPort = new();
    /// <summary>
    /// Filled by ChangePort with the status line of the port being left, and read back when that
    /// port is shown again.
    /// </summary>
    private readonly Dictionary<int, string> messageByPort = new();

    public RdmViewModel(MonitorDevice device)
    {
        this.device = device;
        // The can-execute check is only re-read when NotifyCanExecuteChanged is raised, which
        // OnCanUsePortChanged and OnIsBusyChanged do.
        DiscoverCommand = new AsyncRelayCommand(DiscoverAsync, () => CanDiscover);
    }

    public bool IsAvailable => device.Info.Capabilities.HasFlag(MonitorCapabilities.Rdm);

    /// <summary>Changed only through <see cref="ChangePort"/>.</summary>
    public int Port { get; private set; }
    public string PortLetter => PortViewModel.PortLetter(Port);

    public IAsyncRelayCommand DiscoverCommand { get; }

    /// <summary>Runs one RDM job on the current port's client, showing
    /// <paramref name="doing"/> while it runs and <paramref name="done"/> after.
    /// Returns false when busy, when the port can't be used, or when the job failed.
    /// </summary>
    internal async Task<bool> RunAsync(
        string doing,
        Func<RdmFixtureClient, Task> job,
        string? done = null)
    {
        // Refusing leaves Message as it was, so a second click during a job does not overwrite the
        // running job's progress text.
        if (IsBusy || Client() is not { } client)
        {
            return false;
        }

        IsBusy = true;
        Message = doing;
        try
        {
            await job(client);
            // A null done clears the status line rather than leaving the doing text behind.
            Message = done ?? "";
            return true;
        }
        catch (Exception ex) when (Describe(ex) is { } text)
        {
            // Describe returns null for OperationCanceledException, so this filter lets
            // cancellation propagate unlogged, while finally still clears IsBusy.
            AppLog.For<RdmViewModel>().LogWarning(ex, "RDM on port {Port}: {Doing} failed: {Text}", PortLetter, doing, text);
            Message = text;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [ObservableProperty]
    public partial bool IsShown { get; set; }

    [NotifyPropertyChangedFor(nameof(CanDiscover), nameof(CannotUsePort), nameof(PortText))]
    [ObservableProperty]
    public partial bool CanUsePort { get; private set; }

    public bool CannotUsePort => !CanUsePort;

    /// <summary>One sentence, because there are two different reasons a port
    /// can't be used and "can't" alone hid which.</summary>
    public string PortText => CanUsePort
        ? $"Port {PortLetter}"
        : portIsInput
            ? $"Port {PortLetter} is receiving DMX from another controller, so RDM can't run on it now."
            : $"Port {PortLetter} can't do RDM with this firmware.";

    [ObservableProperty]
    public partial bool IsProgramActive { get; private set; }

    private bool portIsInput;

    [NotifyPropertyChangedFor(nameof(CanDiscover), nameof(IsIdle))]
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }
    public bool IsIdle => !IsBusy;

    public bool CanDiscover => CanUsePort && !IsBusy;

    /// <summary>One status line for everything this port does.</summary>
    [ObservableProperty]
    public partial string Message { get; private set; } = "Discover finds the RDM fixtures on this port.";

    public ObservableCollection<RdmFixtureViewModel> Fixtures { get; } = new();

    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasNoSelection))]
    [ObservableProperty]
    public partial RdmFixtureViewModel? SelectedFixture { get; set; }

    public bool HasSelection => SelectedFixture is not null;
    public bool HasNoSelection => SelectedFixture is null && Fixtures.Count > 0;

    /// <summary>Switches to another port, keeping the current port's status
    /// line and showing the fixtures and status last found on the new one.
    /// </summary>
    public void ChangePort(int port)
    {
        // The message is stored before Port changes, so it is kept under the port being left.
        messageByPort[Port] = Message;
        Port = port;
        OnPropertyChanged(nameof(PortLetter));
        // UpdateCanUsePort must run after Port is set, because it indexes the port status by Port.
        UpdateCanUsePort();
        Fixtures.Clear();
        foreach (RdmFixtureViewModel f in fixturesByPort.GetValueOrDefault(port) ?? [])
        {
            Fixtures.Add(f);
        }

        // Setting the selection runs OnSelectedFixtureChanged, which may start loading details for
        // that fixture.
        SelectedFixture = Fixtures.FirstOrDefault();
        // HasNoSelection also depends on Fixtures.Count, which the SelectedFixture notification
        // alone would not refresh when the selection stays null.
        OnPropertyChanged(nameof(HasNoSelection));
        Message = messageByPort.GetValueOrDefault(port)
            ?? "Discover finds the RDM fixtures on this port.";
    }

    public void ApplyStatus(DeviceStatus status, bool programActive)
    {
        portStatus = status.Ports;
        IsProgramActive = programActive;
        UpdateCanUsePort();
    }

    /// <summary>Stops identify on every fixture, on any port, that is still
    /// identifying.</summary>
    public async Task StopAsync()
    {
        // ToList takes a snapshot so the loop does not enumerate the dictionaries while awaiting
        // each stop.
        foreach (RdmFixtureViewModel f in fixturesByPort.Values.SelectMany(f => f).Where(f => f.IsIdentifying).ToList())
        {
            await f.StopIdentifyAsync();
        }
    }

    private async Task DiscoverAsync()
    {
        // The port is captured because ChangePort is not blocked while busy. Results are stored
        // under the port that was swept even if the user has switched away.
        int port = Port;
        List<RdmFixtureViewModel> found = [];
        var silent = 0;

        if (!await RunAsync($"Discovering on port {PortLetter}…", async client =>
        {
            IReadOnlyList<UId> ids;
            using (var limit = new CancellationTokenSource(DiscoveryLimit))
            {
                try
                {
                    ids = await client.DiscoverAsync(limit.Token);
                }
                catch (OperationCanceledException) when (limit.IsCancellationRequested)
                {
                    // Leave no fixture muted after an aborted sweep.
                    await client.UnMuteAllAsync();
                    // The text starts with "Discovery", which Describe passes through unchanged
                    // instead of the generic no-answer sentence.
                    throw new TimeoutException(
                        $"Discovery did not finish within {DiscoveryLimit.TotalSeconds:0} s; the DMX line may be noisy.");
                }
            }
            foreach (UId id in ids)
            {
                // For example, with 5 ids after 2 reads succeeded and 1 went silent, this shows
                // "Found 5; reading 4 of 5…".
                Message = $"Found {ids.Count}; reading {found.Count + silent + 1} of {ids.Count}…";
                try
                {
                    found.Add(new(this, await client.ReadInfoAsync(id)));
                }
                catch (Exception ex) when (ex is TimeoutException or RdmNackException or InvalidPacketException)
                {
                    // A fixture that fails DEVICE_INFO is counted but not listed, and the sweep
                    // goes on. Any other exception ends the whole job.
                    silent++;
                }
            }
        }))
        {
            // On failure the port keeps the fixtures from its previous discovery.
            return;
        }

        // Read before the list is replaced, so the same fixture can be reselected after a
        // rediscovery.
        UId? previous = SelectedFixture?.Id;
        fixturesByPort[port] = found;
        // If the user switched ports meanwhile, only the stored list changes, and the visible list
        // and message stay with the other port.
        if (port != Port)
        {
            return;
        }

        Fixtures.Clear();
        foreach (RdmFixtureViewModel f in found)
        {
            Fixtures.Add(f);
        }

        // Keeps the previously selected fixture if it answered again by Id, otherwise falls back
        // to the first found, or null when none were found.
        SelectedFixture = found.FirstOrDefault(f => f.Id.Equals(previous)) ?? found.FirstOrDefault();
        OnPropertyChanged(nameof(HasNoSelection));

        // For example, 2 readable fixtures and 1 silent give "2 fixtures on port X. 1 more did not
        // answer DEVICE_INFO." with X being the port letter.
        Message = (found.Count switch
        {
            0 => $"No RDM fixtures answered on port {PortLetter}.",
            1 => $"1 fixture on port {PortLetter}.",
            _ => $"{found.Count} fixtures on port {PortLetter}."
        }) + (silent > 0 ? $" {silent} more did not answer DEVICE_INFO." : "");
    }

    /// <summary>null when the port can't be used for RDM; otherwise the port's
    /// client, created on first use.</summary>
    private RdmFixtureClient? Client()
    {
        if (!CanUsePort)
        {
            return null;
        }

        if (!clients.TryGetValue(Port, out RdmFixtureClient? client))
        {
            clients[Port] = client = new(MonitorRdmTransport.CreateController(device, Port));
        }
        return client;
    }

    private readonly MonitorDevice device;
    private IReadOnlyList<PortStatus>? portStatus;

    private void UpdateCanUsePort()
    {
        // Before the first ApplyStatus, or for a port beyond the reported list, status is null and
        // PortCanRdm decides without it.
        PortStatus? status = portStatus is not null && Port < portStatus.Count ? portStatus[Port] : null;
        var wasInput = portIsInput;
        // A port counts as blocked only when it is in input mode and actually receiving.
        portIsInput = status?.Mode == PortMode.Input && status.Receiving;
        CanUsePort = device.Info.PortCanRdm(Port, status) && !portIsInput;
        // PortText is raised here because its reason can change while CanUsePort stays false,
        // which would raise no notification from CanUsePort.
        if (wasInput != portIsInput)
        {
            OnPropertyChanged(nameof(PortText));
        }
    }

    partial void OnCanUsePortChanged(bool value) => DiscoverCommand.NotifyCanExecuteChanged();

    partial void OnIsBusyChanged(bool value) => DiscoverCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Keeps each fixture's own IsSelected flag matching the single selection, and starts a detail
    /// refresh the first time a fixture is selected without details.
    /// </summary>
    partial void OnSelectedFixtureChanged(RdmFixtureViewModel? oldValue, RdmFixtureViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue is not null)
        {
            newValue.IsSelected = true;
            if (!newValue.HasDetails)
            {
                _ = newValue.RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Capitalises the first letter and adds a full stop unless the text already ends with '.' or
    /// '?'; for example, "port busy" becomes "Port busy.", and an empty reason becomes "Not sent.".
    /// </summary>
    private static string Sentence(string reason) =>
        string.IsNullOrEmpty(reason) ? "Not sent." : $"{char.ToUpperInvariant(reason[0])}{reason[1..]}{(reason.EndsWith('.') || reason.EndsWith('?') ? "" : ".")}";

    /// <summary>
    /// The first matching arm wins, so the discovery-timeout arm must stay above the plain
    /// TimeoutException arm.
    /// </summary>
    private static string? Describe(Exception ex) => ex switch
    {
        RdmNackException nack => $"The fixture refused it: {RdmText.Nack(nack.Reason)}.",
        TimeoutException timeout when timeout.Message is { } text
            && text.StartsWith("Discovery", StringComparison.Ordinal) => text,
        TimeoutException => "No answer from the fixture.",
        RdmNotSentException notSent => Sentence(notSent.Reason),
        DeviceDisconnectedException => "The device is gone (unplugged?).",
        MonitorException monitor => monitor.Message,
        InvalidPacketException => "The fixture's answer was not valid RDM.",
        OperationCanceledException => null,
        _ => ex.Message
    };

    private static readonly TimeSpan DiscoveryLimit = TimeSpan.FromSeconds(30);
}
