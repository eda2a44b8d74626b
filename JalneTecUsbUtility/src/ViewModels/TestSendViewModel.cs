using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.UsbUtility.Device;
using Protocol = JalneTec.UsbUtility.Device.Protocol;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// The test-send pane. It sends a test pattern to the device on the port shown; while a test
/// runs, every change is sent to the device. No test starts while a program is using the device
/// (<c>IsProgramActive</c> disables it).
/// </summary>
/// <remarks>
/// Changing <see cref="PatternIndex"/> starts a test at once when none is running, or changes the
/// running one; the channel range and level only change an active test. A running test sends
/// again after each change, coalescing changes that arrive while one send completes.
/// </remarks>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class TestSendViewModel : ObservableObject
{
    /// <summary>How often a running sine test is sent again.</summary>
    private static readonly TimeSpan AnimationInterval = TimeSpan.FromMilliseconds(40);

    /// <summary>The order the patterns are offered in, fixed rather than following the enum.</summary>
    private static readonly TestPattern[] PatternOrder =
    [TestPattern.All, TestPattern.Off, TestPattern.Red,
        TestPattern.Green, TestPattern.Blue, TestPattern.Sine];

    /// <summary>The patterns, as the list names, in <see cref="PatternIndex"/> order.</summary>
    public IReadOnlyList<string> Patterns { get; } =
        [.. PatternOrder.Select(p => p.ToString())];

    private readonly MonitorDevice device;
    private readonly IUiDispatcher ui;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private TestSender? sender;
    private CancellationTokenSource? animation;

    /// <summary>Whether a send is in progress; further sends wait to be coalesced.</summary>
    private bool sending;

    /// <summary>Whether a change arrived while a send was in progress, so one more is made.</summary>
    private bool changedWhileSending;

    /// <summary>Whether a start has begun and not yet finished, so starts are not doubled.</summary>
    private bool starting;

    /// <summary>
    /// Counts the stops, so a stop that lands while a start is in flight leaves that start with no
    /// running test behind it.
    /// </summary>
    private int stops;

    /// <summary>
    /// Selects a pattern by its position in <see cref="Patterns"/>; -1 selects none. Starts a test
    /// when none is running, or changes the running one.
    /// </summary>
    [ObservableProperty]
    public partial int PatternIndex { get; set; } = -1;

    public TestSendViewModel(MonitorDevice device, IUiDispatcher ui)
    {
        this.device = device;
        this.ui = ui;
        IsAvailable = device.Info.Capabilities.HasFlag(Protocol.MonitorCapabilities.TestSend);
        StartStopCommand = new AsyncRelayCommand(StartStopAsync, () => CanStart || IsTesting);
    }

    /// <summary>Whether the device can send tests.</summary>
    public bool IsAvailable { get; }

    /// <summary>The test's port.</summary>
    public int Port { get; private set; }

    /// <summary>The port's name ("On port B, the port shown").</summary>
    public string PortText => "On port " + PortViewModel.PortLetter(Port) + ", the port shown";

    /// <summary>Whether the pane is open; it starts closed, and closing it stops any test.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsPaneStrip))]
    private bool isPaneOpen;

    /// <summary>
    /// Whether the pane's strip shows: while it is closed, and the device offers sending.
    /// </summary>
    public bool ShowsPaneStrip => IsAvailable && !IsPaneOpen;

    /// <summary>Whether a program has the port's device; the pane is then off.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart)), NotifyCanExecuteChangedFor(nameof(StartStopCommand))]
    private bool isProgramActive;

    /// <summary>Whether a test is running on the device's port.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart), nameof(StartStopText)),
        NotifyCanExecuteChangedFor(nameof(StartStopCommand))]
    public partial bool IsTesting { get; private set; }

    /// <summary>Whether a test can be started now.</summary>
    public bool CanStart => IsAvailable && !IsProgramActive && !IsTesting;

    /// <summary>The start/stop button's face: "Start test" until one is running.</summary>
    public string StartStopText => IsTesting ? "Stop test" : "Start test";

    /// <summary>The pattern testing now.</summary>
    public TestPattern Pattern { get; private set; }

    /// <summary>Whether the running pattern is a sine, which needs its speed and length.</summary>
    public bool IsSine => Pattern == TestPattern.Sine;

    /// <summary>The range's first channel, 1–512.</summary>
    [ObservableProperty]
    public partial double FromChannel { get; set; } = 1;

    /// <summary>The range's last channel, 1–512.</summary>
    [ObservableProperty]
    public partial double ToChannel { get; set; } = TestPatterns.Channels;

    /// <summary>The level, 0–255.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LevelText))]
    public partial double Level { get; set; } = 255;

    /// <summary>The level as text ("255").</summary>
    public string LevelText => $"{(int)Level}";

    /// <summary>A sine's speed, cycles per second.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SineSpeedText))]
    public partial double SineSpeed { get; set; } = 0.5;

    /// <summary>The speed as text ("0.5/s").</summary>
    public string SineSpeedText => $"{SineSpeed:0.0}/s";

    /// <summary>A sine's length in channels. NaN when the field is empty.</summary>
    [ObservableProperty]
    public partial double SineLength { get; set; } = 32;

    /// <summary>The test status line.</summary>
    [ObservableProperty]
    public partial string Message { get; set; } = "";

    public IAsyncRelayCommand StartStopCommand { get; }

    /// <summary>
    /// Shows whether a program has this port's device: with one the device refuses test sends,
    /// and the controls are off; without one they are on, and the note about it is cleared —
    /// its cause is gone.
    /// </summary>
    public void ApplyProgramActive(bool active)
    {
        // Also refreshes CanStart and the command; a running test is left running, and the status
        // line is kept.
        IsProgramActive = active;
        if (active && !IsTesting)
        {
            Message = "Test sends are off while a program is using the device.";
        }
        else if (!active && Message.StartsWith("Test sends are off", StringComparison.Ordinal))
        {
            Message = "";
        }
    }

    /// <summary>
    /// Moves the test to another port, stopping any current test — a test is on one port at a
    /// time, and there is no sending to follow to the new one.
    /// </summary>
    public async Task ChangePortAsync(int port)
    {
        if (port == Port)
        {
            return;
        }
        // The old port's test is stopped before Port changes, so its stop goes to the port it was
        // running on.
        await StopAsync();
        Port = port;
        OnPropertyChanged(nameof(PortText));
    }

    /// <summary>Stops the test and any animation.</summary>
    public async Task StopAsync()
    {
        // Counted before any await, so a start whose first send is still pending sees the change
        // when it resumes.
        stops++;
        animation?.Cancel();
        animation = null;
        TestSender? testSender = sender;
        if (testSender is not null)
        {
            // Cleared and unhooked before awaiting its stop, so SendChange and OnEnded no longer
            // act on this sender while it shuts down.
            sender = null;
            testSender.Ended -= OnEnded;
            await testSender.StopAsync();
        }
        IsTesting = false;
        // Resetting to -1 is ignored by OnPatternIndexChanged, so a stop never starts a new test.
        PatternIndex = -1;
    }

    [RelayCommand]
    private void TogglePane() => IsPaneOpen = !IsPaneOpen;

    private async Task StartStopAsync()
    {
        if (IsTesting)
        {
            await StopAsync();
            Message = "";
            return;
        }
        // A second start while one is in flight is dropped, since PatternIndex changes and button
        // presses can both start one.
        if (starting)
        {
            return;
        }
        starting = true;
        // Taken before the first await, so a StopAsync during the send raises stops past this
        // value and the start is undone.
        int stopsBefore = stops;
        // A new sender for each start; it is kept in the field only once its first send succeeds,
        // so a failed start leaves sender null and SendChange idle.
        var sender = new TestSender(device, Port);
        sender.Ended += OnEnded;
        try
        {
            var levels = BuildLevels();
            await sender.SendAsync(levels);
            // The stop count decides here rather than IsTesting, which is still false while a
            // start is in flight.
            if (stops != stopsBefore)
            {
                // Stopped while the start was in flight: leave no test behind.
                sender.Ended -= OnEnded;
                await sender.StopAsync();
                return;
            }
            this.sender = sender;
            IsTesting = true;
            Message = SendingText();
            UpdateAnimation();
            // Show the running pattern in the list.
            PatternIndex = Array.IndexOf(PatternOrder, Pattern);
            // A change made while the first send was on its way, whose own start was dropped.
            if (!BuildLevels().SequenceEqual(levels))
            {
                SendChange();
            }
        }
        catch (MonitorRequestRefusedException)
        {
            sender.Ended -= OnEnded;
            Message = "The device refused the test: a program may be using it, or the port is set to Input only.";
        }
        catch (MonitorException exception)
        {
            sender.Ended -= OnEnded;
            Message = "Could not start the test: " + exception.Message;
        }
        finally
        {
            starting = false;
        }
    }

    private void OnEnded(object? source, string reason)
    {
        // Ended may be raised off the UI thread, so the state change is posted to it.
        ui.Post(() =>
        {
            // Comparing with the current field drops Ended events from a sender that StopAsync or
            // a restart has already replaced.
            if (source != sender)
            {
                return; // An earlier sender, stopped on its way out.
            }
            animation?.Cancel();
            animation = null;
            sender = null;
            IsTesting = false;
            PatternIndex = -1;
            Message = reason;
        });
    }

    partial void OnIsPaneOpenChanged(bool value)
    {
        if (!value)
        {
            // The pane is closed, so any test is stopped and its status cleared.
            _ = StopAsync();
            // Set without awaiting the stop, so the message is cleared at once; a start still in
            // flight is undone by the stop count.
            Message = "";
        }
    }

    partial void OnPatternIndexChanged(int value)
    {
        // -1 and other out-of-range values only clear the list's selection; the current Pattern is
        // kept.
        if (value < 0 || value >= PatternOrder.Length)
        {
            return;
        }
        Pattern = PatternOrder[value];
        OnPropertyChanged(nameof(Pattern));
        OnPropertyChanged(nameof(IsSine));
        if (IsTesting)
        {
            // Change an active test, without starting one.
            UpdateAnimation();
            // Sent after UpdateAnimation so a switch to a non-sine pattern has already cancelled
            // the ticks.
            SendChange();
        }
        else if (CanStart)
        {
            // The pattern starts its test at once.
            _ = StartStopAsync();
        }
    }

    partial void OnFromChannelChanged(double value) => SendChange();

    partial void OnToChannelChanged(double value) => SendChange();

    partial void OnLevelChanged(double value) => SendChange();

    /// <summary>Keeps a running sine's animation task alive while the pattern is that sine.</summary>
    private void UpdateAnimation()
    {
        if (IsTesting && IsSine)
        {
            // Only one animation task runs; repeated calls while a sine is running keep the
            // existing one.
            if (animation is null)
            {
                animation = new CancellationTokenSource();
                _ = AnimateAsync(animation.Token);
            }
        }
        else
        {
            animation?.Cancel();
            animation = null;
        }
    }

    /// <summary>
    /// Sends the sine again on each tick, until its token is cancelled — by
    /// <see cref="StopAsync"/>, or by a change to another pattern.
    /// </summary>
    private async Task AnimateAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(AnimationInterval);
        try
        {
            // Ticks missed while the loop waits are coalesced by PeriodicTimer into one, so a slow
            // UI gives fewer sends rather than a burst.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                ui.Post(() =>
                {
                    // A tick already queued when the token is cancelled does nothing; without this
                    // check one send could follow a stop.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        SendChange();
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // The animation was stopped.
        }
    }

    /// <summary>
    /// Async void because it runs from property-changed handlers and timer ticks; MonitorException
    /// is caught inside, and other exceptions are not.
    /// </summary>
    private async void SendChange()
    {
        TestSender? testSender = sender;
        if (testSender is null)
        {
            return; // No test is running.
        }
        // Only one send runs at a time; changes during it set a flag, and the loop sends once more
        // with the latest settings, so many changes cost at most one extra send.
        if (sending)
        {
            changedWhileSending = true;
            return;
        }
        sending = true;
        try
        {
            do
            {
                changedWhileSending = false;
                // Build from the settings as they are now, which includes any change made while
                // an earlier send was in progress.
                await testSender.SendAsync(BuildLevels());
                // A late send for a replaced sender must not overwrite the stop or error message.
                if (testSender == sender)
                {
                    Message = SendingText();
                }
            }
            while (changedWhileSending && testSender == sender);
        }
        catch (MonitorException)
        {
            // A failed send leaves the message as it is.
        }
        finally
        {
            sending = false;
        }
    }

    /// <summary>The first channel, 1–512, from the channel fields — an empty field counts as its end.</summary>
    private int From => (int)Math.Clamp(
        Math.Min(Or(FromChannel, 1), Or(ToChannel, TestPatterns.Channels)),
        1,
        TestPatterns.Channels);

    /// <summary>The last channel, 1–512.</summary>
    private int To => (int)Math.Clamp(
        Math.Max(Or(FromChannel, 1), Or(ToChannel, TestPatterns.Channels)),
        1,
        TestPatterns.Channels);

    private static double Or(double value, double fallback) => double.IsNaN(value) ? fallback : value;

    /// <summary>What the controls say: the pattern and range testing now, or that all is 0.</summary>
    private string SendingText() => Pattern == TestPattern.Off
        ? "Sending all channels at 0."
        : $"{Pattern} on channels {From}–{To} at {LevelText}; the rest at 0.";

    /// <summary>Builds the current test's bytes.</summary>
    private byte[] BuildLevels() => TestPatterns.Build(
        Pattern, From, To,
        (byte)Math.Clamp(Level, 0, 255),
        clock.Elapsed,
        SineSpeed,
        double.IsNaN(SineLength) ? 0 : (int)SineLength);
}
