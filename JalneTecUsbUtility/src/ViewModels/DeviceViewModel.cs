using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Data;
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.Protocol;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// One connected monitor: the device details, the list of DMX ports and a live status refresh.
/// </summary>
[Bindable]
public sealed partial class DeviceViewModel : ObservableObject, IDisposable
{
    /// <summary>The device status is refreshed this often at most.</summary>
    static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(1);
    /// <summary>How often the DMX levels are re-read while polling.</summary>
    static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>How long the identification blink lasts.</summary>
    static readonly TimeSpan IdentifyDuration = TimeSpan.FromSeconds(10);
    readonly IUiDispatcher ui;
    readonly ISerialPortNames? serialPortNames;
    readonly ILogger log = AppLog.For<DeviceViewModel>();
    CancellationTokenSource? polling;
    volatile string[] portNames = [];
    bool? healthFlag;             // unknown until the first status frame, so the health block is fetched then
    readonly List<CounterRate> hostRates = [];  // the host-message rate, one per host

    /// <summary>The DMX ports of the monitor, in port number order.</summary>
    public ObservableCollection<PortViewModel> Ports { get; } = [];

    /// <summary>Which of <see cref="Ports"/> the test-send window and the RDM tab are about.</summary>
    [ObservableProperty]
    public partial int SelectedPortIndex { get; set; }

    /// <summary>Which pane of the port is shown — levels or RDM.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLevelsPane), nameof(IsRdmPane))]
    public partial int PaneIndex { get; set; }

    /// <summary>Whether the DMX levels pane is shown; the levels are always polled, RDM is not.</summary>
    public bool IsLevelsPane { get => PaneIndex != 1; set { if (value) PaneIndex = 0; } }

    /// <summary>Whether the RDM pane is shown.</summary>
    public bool IsRdmPane { get => PaneIndex == 1; set { if (value) PaneIndex = 1; } }

    /// <summary>The device uptime text.</summary>
    [ObservableProperty]
    public partial string UptimeText { get; set; } = "";

    /// <summary>Which USB serial port the device's host uses and what runs on it.</summary>
    [ObservableProperty]
    public partial string SerialPortText { get; set; } = "";

    /// <summary>The host message count and output rate.</summary>
    [ObservableProperty]
    public partial string HostText { get; set; } = "";

    /// <summary>Whether the device is flashing its LEDs.</summary>
    [ObservableProperty]
    public partial bool IsIdentifying { get; set; }

    /// <summary>Wraps a connected monitor.</summary>
    public DeviceViewModel(MonitorDevice device, IUiDispatcher ui, ISerialPortNames? serialPortNames = null)
    {
        this.Device = device;
        this.ui = ui;
        this.serialPortNames = serialPortNames;
        var info = device.Info;
        Name = info.DisplayName;
        Serial = info.SerialNumber;
        Board = info.Board;
        FirmwareVersion = info.FirmwareVersion;
        UsbId = $"{device.VendorId:X4}:{device.ProductId:X4}";
        for (var i = 0; i < info.PortCount; i++)
            Ports.Add(new PortViewModel(i, info.PortCanReceive(i)));
        IdentifyCommand = new AsyncRelayCommand(IdentifyAsync);
        TestSend = new TestSendViewModel(device, ui);
        Rdm = new RdmViewModel(device);
        LevelsPane = new LevelsPaneViewModel(device);
        MarkSelectedPort();
    }

    /// <summary>"Port A" — where the test-send output comes out.</summary>
    public string SelectedPortText => "Port " + PortViewModel.PortLetter(SelectedPortIndex);

    /// <summary>The picked port, from anywhere on the device card.</summary>
    public void SelectPort(int port)
    {
        // Out-of-range port numbers are ignored, leaving the selection unchanged.
        if (port >= 0 && port < Ports.Count)
            SelectedPortIndex = port;
    }

    void MarkSelectedPort()
    {
        // On a one-port device no port is marked as selected.
        var several = Ports.Count > 1;
        foreach (var port in Ports)
            port.IsSelected = several && port.Index == SelectedPortIndex;
    }

    /// <summary>The underlying device.</summary>
    public MonitorDevice Device { get; }

    /// <summary>Display name.</summary>
    public string Name { get; }

    /// <summary>Serial number from the device details — never the USB descriptor serial.</summary>
    public string Serial { get; }

    /// <summary>Board model.</summary>
    public string Board { get; }

    /// <summary>Firmware version.</summary>
    public string FirmwareVersion { get; }

    /// <summary>VID:PID, for finding the device in Device Manager.</summary>
    public string UsbId { get; }

    /// <summary>Whether the monitor keeps active/error counters the program can reset.</summary>
    public bool HasSettings => Device.Info.Capabilities.HasFlag(MonitorCapabilities.Settings);

    /// <summary>Serial, firmware and board on one line, under the USB name.</summary>
    public string Summary => $"Serial {Serial} · firmware {FirmwareVersion} · {Board}";

    /// <summary>"Identify" on the device card — flashes the LEDs of the device.</summary>
    public IAsyncRelayCommand IdentifyCommand { get; }

    /// <summary>The timed fixed-DMX send, opened as a window over the monitor window.</summary>
    public TestSendViewModel TestSend { get; }

    /// <summary>The RDM pane of the port; only shown when the monitor can do RDM.</summary>
    public RdmViewModel Rdm { get; }

    /// <summary>The DMX levels pane of the port.</summary>
    public LevelsPaneViewModel LevelsPane { get; }

    /// <summary>Whether the RDM pane can work on this monitor at all.</summary>
    public bool HasRdm => Rdm.IsAvailable;

    /// <summary>The opposite of <see cref="HasRdm"/>.</summary>
    public bool HasNoRdm => !Rdm.IsAvailable;

    /// <summary>Whether polling found trouble worth telling the operator.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorText { get; set; }

    /// <summary>Set when polling failed; the window shows it in place of the figures.</summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    partial void OnErrorTextChanged(string? value)
    {
        // Clearing the error (null) is not logged.
        if (value is not null) log.LogWarning("{Name} {Serial}: {Error}", Name, Serial, value);
    }

    /// <summary>Transfer programs and output activity of the device's USB hosts, from the hosts tab.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnyProgramActive))]
    public partial ProgramActivity Programs { get; private set; } = ProgramActivity.None;

    /// <summary>Whether any host is busy.</summary>
    public bool IsAnyProgramActive => Programs.AnyActive;

    /// <summary>
    /// Trouble the monitor's host parts saw, from the details tab; empty while they are fine.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHealthProblems))]
    public partial IReadOnlyList<HealthRow> Health { get; private set; } = [];

    /// <summary>Whether the details tab has something to show.</summary>
    public bool HasHealthProblems => Health.Count > 0;

    partial void OnHealthChanged(IReadOnlyList<HealthRow> value)
    {
        foreach (var row in value)
            log.LogWarning("{Name} {Serial} health: code {Code} {Severity}: {Text}",
                Name, Serial, row.Problem.Code, row.Problem.Severity, row.Text);
    }

    /// <summary>Whether the device has several DMX ports (hosts tab then shows every port).</summary>
    public bool HasSeveralPorts => Ports.Count > 1;

    partial void OnPaneIndexChanged(int value) => Rdm.IsShown = value == 1;

    partial void OnSelectedPortIndexChanged(int value)
    {
        // A negative index, as a list can set when nothing is picked, is treated as port A (0).
        var port = Math.Max(0, value);
        // The test-send port change is not awaited.
        _ = TestSend.ChangePortAsync(port);
        Rdm.ChangePort(port);
        LevelsPane.ChangePort(port);
        MarkSelectedPort();
        OnPropertyChanged(nameof(SelectedPortText));
    }

    /// <summary>
    /// Starts polling the device status. Also the retry after a transient error.
    /// </summary>
    public void StartPolling()
    {
        // A second start while polling runs is ignored, so only one poll loop exists per device.
        if (polling is not null)
            return;
        // Forgetting the last health flag makes the first status frame fetch the health block
        // again.
        healthFlag = null;
        polling = new CancellationTokenSource();
        _ = PollAsync(polling.Token);
    }

    /// <summary>Stops polling and stops the test send and RDM of this device.</summary>
    public void StopPolling()
    {
        polling?.Cancel();
        polling?.Dispose();
        polling = null;
        // Neither stop is awaited, so they may still be running when this returns.
        TestSend.StopAsync();           // fire-and-forget — Dispose is called from a sync command
        Rdm.StopAsync();
    }

    /// <inheritdoc />
    public void Dispose() => StopPolling();

    async Task IdentifyAsync()
    {
        try
        {
            await Device.IdentifyAsync(IdentifyDuration);
            // Set only after the device accepts the command; status frames later overwrite it with
            // the device's own flag.
            IsIdentifying = true;
        }
        catch (MonitorException ex)
        {
            ErrorText = $"Identify failed: {ex.Message}";
        }
    }

    async Task PollAsync(CancellationToken cancellationToken)
    {
        // The 200 ms frame drives the levels, the device status every second.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var nextStatus = TimeSpan.Zero;
        // The loop runs on the thread pool after the first await, so every UI property change goes
        // through Post; cancellation ends it between frames or inside an await.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (clock.Elapsed >= nextStatus)
                {
                    // The next status is due one interval after this one started, so a slow status
                    // read does not make reads pile up back to back.
                    nextStatus = clock.Elapsed + StatusInterval;
                    var status = await Device.GetStatusAsync(cancellationToken).ConfigureAwait(false);
                    // Port names are looked up before ApplyStatus is posted, so the posted action
                    // reads names that match this host count.
                    FindPortNames(status.Hosts.Count);
                    Post(cancellationToken, () => ApplyStatus(status));
                    // Health is fetched only when the status flag changes, not every second.
                    await PollHealthAsync(status, cancellationToken).ConfigureAwait(false);
                }
                var levels = await LevelsPane.PollAsync(cancellationToken).ConfigureAwait(false);
                Post(cancellationToken, () => LevelsPane.Show(levels));
                // Reading ErrorText off the UI thread can be stale; at worst one extra or one late
                // clear is posted.
                if (ErrorText is not null)
                    Post(cancellationToken, () => ErrorText = null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends polling for good; StartPolling must be called again to resume.
                break;                  // the device window closed
            }
            catch (DeviceDisconnectedException)
            {
                // A disconnect also ends the loop, so the error stays up until StartPolling is
                // called again; the loop's token is let go so that call starts a new one.
                Post(cancellationToken, () => { ErrorText = "The device is gone (unplugged?)."; polling?.Dispose(); polling = null; });
                break;
            }
            catch (MonitorException ex)
            {
                // Keep the window up and keep trying.
                Post(cancellationToken, () => ErrorText = ex.Message);
            }

            try
            {
                await Task.Delay(FrameInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    void FindPortNames(int hosts)
    {
        // The lookup is repeated until every host has a name and the host count matches; a null
        // name from Find means a retry on the next status frame.
        if (serialPortNames is null || portNames.Length == hosts && portNames.All(name => name is not null))
            return;
        var names = new string[hosts];
        for (var i = 0; i < hosts; i++)
            names[i] = serialPortNames.Find(Device.VendorId, Device.ProductId, Serial, i);
        // The whole array is swapped at once; it is volatile because the UI thread reads it in
        // PortName.
        portNames = names;
    }

    string? PortName(int host)
        => host < portNames.Length && portNames[host] is { } name ? SerialPortNames.ShortName(name) : null;

    string PortNamePrefix(int host)
        => PortName(host) is { } name ? name + ": " : "";

    async Task PollHealthAsync(DeviceStatus status, CancellationToken cancellationToken)
    {
        // A monitor without the health capability never has its health fetched, so Health stays
        // empty.
        if (!Device.Info.Capabilities.HasFlag(MonitorCapabilities.Health)
            || healthFlag == status.HealthProblems)
            return;

        var problems = await Device.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        // The flag is set only after a successful fetch, so a failed fetch is retried on the next
        // status frame.
        healthFlag = status.HealthProblems;
        var rows = problems.Select(problem => new HealthRow(problem)).ToList();
        Post(cancellationToken, () => Health = rows);
    }

    void ApplyStatus(DeviceStatus status)
    {
        UptimeText = $"Up {DurationText.Uptime(status.Uptime)}";
        // One rate tracker per host, kept across frames; the list only grows, so a drop in host
        // count keeps the old trackers.
        while (hostRates.Count < status.Hosts.Count)
            hostRates.Add(new CounterRate());
        // Each tracker turns the message counter and the uptime into a rate between two status
        // frames.
        var rates = status.Hosts.Select((h, i) => hostRates[i].Add(h.Messages, status.Uptime)).ToList();

        var programs = ProgramActivity.From(status, rates);
        Programs = programs;
        TestSend.ApplyProgramActive(programs.ActiveForPort(SelectedPortIndex));
        Rdm.ApplyStatus(status, programs.ActiveForPort(Rdm.Port));
        IsIdentifying = status.Identifying;

        // Only ports that both the details and the status report are updated.
        for (var i = 0; i < Ports.Count && i < status.Ports.Count; i++)
            Ports[i].Apply(status.Ports[i], status.Uptime);

        // With one host, the serial port and host line are device-wide and the per-port program
        // lines are cleared; otherwise each port gets its own host's line.
        if (status.Hosts.Count == 1)
        {
            var host = status.Hosts[0];
            SerialPortText = PortNamePrefix(0) + programs.Hosts[0].Text;
            HostText = $"{host.Messages:N0} host messages · output rate {RateText(host.OutputRate)}";
            foreach (var port in Ports)
                port.ApplyProgram(null, null);
        }
        else
        {
            SerialPortText = "A USB serial port per DMX port";
            // Counts are summed as long so that many hosts cannot overflow int.
            HostText = $"{status.Hosts.Sum(h => (long)h.Messages):N0} host messages";
            for (var i = 0; i < Ports.Count && i < status.Ports.Count; i++)
            {
                var host = status.HostFor(i);
                var program = programs.ForPort(i);
                var text = program.Active ? $"{program.Text} · output rate {RateText(host.OutputRate)}" : program.Text;
                Ports[i].ApplyProgram(PortName(status.HostIndexFor(i)), text);
            }
        }
        LevelsPane.ApplyStatus(status.Ports);
    }

    void Post(CancellationToken cancellationToken, Action action)
    {
        ui.Post(() =>
        {
            // Checked again on the UI thread: a frame posted just before StopPolling must not
            // write into a stopped view.
            if (!cancellationToken.IsCancellationRequested) action();
        });
    }

    /// <summary>
    /// A rate of 0 is shown as "fastest"; for example 40 shows "40/s".
    /// </summary>
    static string RateText(byte rate) => rate == 0 ? "fastest" : $"{rate}/s";
}
