/*
 * Runs MainViewModel and DeviceViewModel on LibUsbDotNet's simulated bus. That bus is static, so
 * every class in the 'Simulated bus' collection runs one at a time and resets it. Start
 * reconfigures the bus and builds a MainViewModel with a 200 ms scanner and an InlineDispatcher,
 * which runs posted work at once on the posting thread under a lock. Until polls a value every 25
 * ms until a condition holds or 15 seconds pass. Other test classes reuse this class through an
 * instance: they call Start and Until and rely on Dispose to reset the bus to no interfaces and
 * delete the temporary root.
 */
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.LibUsb;
using JalneTec.UsbUtility.Device.Protocol;
using JalneTec.UsbUtility.Services;
using JalneTec.UsbUtility.ViewModels;
using LibUsbDotNet.Simulation;

namespace JalneTec.UsbUtility.Tests;

/// <summary>Tests that share the static simulated bus run one at a time.</summary>
[CollectionDefinition("Simulated bus", DisableParallelization = true)]
public sealed class SimulatedBusCollection;

/// <summary>Runs what is posted at once, one action at a time, as the window's queue would.</summary>
public sealed class InlineDispatcher : IUiDispatcher
{
    /// <summary>
    /// Scanner and polling threads both post here; the lock keeps two posted actions from ever
    /// running at the same time.
    /// </summary>
    private readonly Lock gate = new();

    public void Post(Action action)
    {
        lock (gate) action();
    }
}

/// <summary>The main window's jobs, through the view models as the App joins them, on the simulated interfaces.</summary>
[Collection("Simulated bus")]
public sealed class MainWindowTests : IDisposable
{
    /// <summary>
    /// Temporary root holding the bus's boot drives and its unplug file; Dispose deletes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("jalnetec-app-").FullName;
    private MainViewModel? main;

    /// <summary>Plugs in the interfaces, whose host program never sends, and starts the window's view model.</summary>
    internal MainViewModel Start(int interfaces = 1, int noAccess = 0, int inBootLoader = 0, string? bootRoot = null,
        IUpdates? updates = null)
    {
        // ProgramOnSeconds 0 with ProgramOffSeconds 1 keeps the host program silent. BootRoot
        // falls back to the temporary root, so boot drives land there unless a caller gives its
        // own folder.
        SimulatedBus.Reset(new SimulationOptions
        {
            Interfaces = interfaces, NoAccess = noAccess, InBootLoader = inBootLoader, BootRoot = bootRoot ?? root,
            UnplugFile = Path.Combine(root, "unplug"),
            ProgramOnSeconds = 0, ProgramOffSeconds = 1,
        });
        // updates is null unless a test supplies an update service.
        main = new MainViewModel(new DeviceScanner(new LibUsbBackend(), TimeSpan.FromMilliseconds(200)), new InlineDispatcher(),
            null, updates, new SerialPortNames());
        return main;
    }

    /// <summary>
    /// Reads once before the first check, so a condition that already holds returns without
    /// sleeping; on timeout Assert.True fails with 'timed out'. Example: a value ready after 60 ms
    /// is read at about 0, 25, 50 and 75 ms and is returned on the fourth read.
    /// </summary>
    internal static T Until<T>(Func<T> read, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        for (T value = read(); ; value = read())
        {
            if (done(value)) return value;
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(25);
        }
    }

    public void Dispose()
    {
        main?.Dispose();
        // Resetting to zero interfaces unplugs everything before the root, which still holds the
        // boot drives and the unplug file, is deleted.
        SimulatedBus.Reset(new SimulationOptions { Interfaces = 0, BootRoot = root });
        Directory.Delete(root, true);
    }

    [Fact]
    public void ListsTheInterfacesAndSelectsTheOneThatComesBack()
    {
        var vm = Start(interfaces: 2);
        Until(() => vm.Devices.Count, n => n == 2);
        Assert.True(vm.HasSeveralDevices);
        // Devices are listed in ordinal order of their serials.
        Assert.Equal(vm.Devices.OrderBy(d => d.Serial, StringComparer.Ordinal), vm.Devices);
        var selected = Until(() => vm.SelectedDevice, d => d is not null)!;
        Assert.StartsWith("Serial " + selected.Serial + " · firmware 1.3.0 · ", selected.Summary);

        // Maps the serial back to the bus slot number, which is what Unplug and Replug take.
        var number = SimulatedBus.Interfaces.Single(i => i.Serial == selected.Serial).Number;
        SimulatedBus.Unplug(number);
        Until(() => vm.Devices.Count, n => n == 1);
        // Selection moves off the unplugged interface.
        Assert.NotEqual(selected.Serial, vm.SelectedDevice?.Serial);

        SimulatedBus.Replug(number);
        // When the interface comes back, the view model selects it again by its serial.
        Until(() => vm.SelectedDevice?.Serial, s => s == selected.Serial);
        Assert.Equal(2, vm.Devices.Count);
    }

    [Fact]
    public void AnInterfaceThatRefusesToOpenSaysHowToAllowIt()
    {
        // noAccess makes the interface refuse to open, so Problem explains the Linux permission.
        // The manual rule command is only expected in the text when the app cannot install the
        // rule itself.
        var vm = Start(noAccess: 1);
        var problem = Until(() => vm.Problem, p => p is not null)!;
        Assert.Contains("Linux does not let this app open it", problem);
        Assert.True(vm.HasNoDevices);
        Assert.Equal(UdevRule.CanInstall, vm.NeedsUsbPermission);
        if (!UdevRule.CanInstall)
            Assert.Contains(UdevRule.ManualCommand(SimulatedInterface.VendorId, SimulatedInterface.ProductId), problem);
    }

    [Fact]
    public void PollingShowsTheStatusPortsHealthAndIdentify()
    {
        var vm = Start();
        var device = Until(() => vm.SelectedDevice, d => d is not null)!;
        Until(() => device.UptimeText, t => t.StartsWith("Up "));
        Assert.Contains("host messages · output rate 40/s", Until(() => device.HostText, t => t != ""));
        Assert.Equal("No program is using it", device.SerialPortText);
        Assert.Contains("/s)", Until(() => device.Ports[0].SentText, t => t.Contains("/s")));
        Assert.Equal("No input on this port", device.Ports[1].ReceivedText);
        Assert.True(Until(() => device.HasHealthProblems, h => h));

        device.IdentifyCommand.Execute(null);
        Until(() => device.IsIdentifying, i => i);
    }

    [Fact]
    public void PollingStartsAgainAfterTheDeviceWasGone()
    {
        // Builds the scanner and the device view model directly, without MainViewModel, to watch
        // one DeviceViewModel restart polling after an error.
        SimulatedBus.Reset(new SimulationOptions { Interfaces = 1, BootRoot = root, UnplugFile = Path.Combine(root, "unplug") });
        using var scanner = new DeviceScanner(new LibUsbBackend());
        scanner.Scan();
        using var device = new DeviceViewModel(scanner.Devices.Single(), new InlineDispatcher());
        device.StartPolling();
        SimulatedBus.Unplug(1);
        Until(() => device.ErrorText, e => e == "The device is gone (unplugged?).");

        // Clearing ErrorText first lets Until see the same text set anew, instead of matching the
        // old value at once.
        device.ErrorText = null;
        device.StartPolling();
        Until(() => device.ErrorText, e => e == "The device is gone (unplugged?).");
    }

    [Fact]
    public void TheLevelsPaneShowsTheSelectedPortAsItWorks()
    {
        var vm = Start(interfaces: 2);
        // Of the two interfaces, waits for the split one with two ports, whose port B works as an
        // input.
        var split = Until(() => vm.Devices.FirstOrDefault(d => d.Ports.Count == 2 && d.Device.Info.IsSplit), d => d is not null)!;
        vm.SelectedDevice = split;
        // Its host program never sends, so port A, an output, has nothing to show yet.
        Until(() => split.LevelsPane.Message, m => m.StartsWith("Port A has no output frame"));

        // Port B of the split interface works as an input; tapping its card selects it.
        split.SelectPort(1);
        Assert.True(split.Ports[1].IsSelected);
        var first = Until(() => split.LevelsPane.Detail, d => d.StartsWith("Received"));
        var levels = split.LevelsPane.Values!;
        // Waits for a values array that differs from the first one, which shows the pane refreshes
        // as frames arrive.
        Until(() => split.LevelsPane.Values, v => v is not null && !v.SequenceEqual(levels));
        // A full universe of 512 channels.
        Assert.Equal(512, levels.Length);
        Assert.StartsWith("Received · 512 channels", first);
    }

    [Fact]
    public void TestSendSendsThePatternAndStops()
    {
        var vm = Start();
        var device = Until(() => vm.SelectedDevice, d => d is not null)!;
        var test = device.TestSend;
        Until(() => device.Programs.Hosts.Count, n => n > 0);
        test.TogglePaneCommand.Execute(null);
        test.FromChannel = 4;
        test.ToChannel = 9;
        test.Level = 200;
        // Red is picked and then Green straight away, to check that the later choice wins while
        // the first send is still in flight; the expected levels are built from Green.
        test.PatternIndex = test.Patterns.ToList().IndexOf(nameof(TestPattern.Red));
        // Picked while the first start's send is still on its way.
        test.PatternIndex = test.Patterns.ToList().IndexOf(nameof(TestPattern.Green));

        // Picking a pattern starts the test by itself, with no start command; StartStopCommand
        // below stops it.
        Until(() => test.IsTesting, t => t);
        var expected = TestPatterns.Build(TestPattern.Green, 4, 9, 200);
        Until(() => device.LevelsPane.Values, v => v is not null && v.SequenceEqual(expected));
        Assert.Equal("Sending a test", Until(() => device.Ports[0].ActivityText, a => a == "Sending a test"));

        test.StartStopCommand.Execute(null);
        Until(() => test.IsTesting, t => !t);
        Until(() => device.Ports[0].ActivityText, a => a != "Sending a test");
    }
}
