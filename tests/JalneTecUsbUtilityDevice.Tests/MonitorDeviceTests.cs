/*
 * Drives the device library end to end against the simulated USB bus. Each test resets the static
 * bus with chosen options, builds a DeviceScanner over LibUsbBackend, scans, and then calls
 * MonitorDevice methods while checking both the returned figures and the simulator's own state.
 * Every scanner a test makes is kept in a list and disposed at the end. After that the bus is
 * reset to no interfaces and the temporary folder is deleted. Because the bus is static, these
 * tests sit in a collection that runs alone. Until polls a reading for figures that only move with
 * time.
 */
using System.Text;
using JalneTec.UsbUtility.Device.Firmware;
using JalneTec.UsbUtility.Device.LibUsb;
using JalneTec.UsbUtility.Device.Protocol;
using LibUsbDotNet.Simulation;

namespace JalneTec.UsbUtility.Device.Tests;

/// <summary>Tests that share the static simulated bus; they run one at a time, and apart from every other test.</summary>
[CollectionDefinition("Simulated bus", DisableParallelization = true)]
public sealed class SimulatedBusCollection;

/// <summary>The jobs of the library, as the app joins it: LibUsbBackend, DeviceScanner, MonitorDevice, on the simulated bus.</summary>
[Collection("Simulated bus")]
public sealed class MonitorDeviceTests : IDisposable {
    /// <summary>
    /// A fresh temporary folder for each test instance, since xUnit builds one per test. It is the
    /// simulator's boot root, holds the unplug file, and is deleted in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("jalnetec-sim-").FullName;
    /// <summary>
    /// Scanners made by Plug, disposed in Dispose. A test that calls Plug or Open more than once
    /// leaves every earlier scanner here too.
    /// </summary>
    private readonly List<IDisposable> owned = [];

    /// <summary>Plugs in <paramref name="interfaces"/> interfaces whose host program always sends (or, with programOn 0, never).</summary>
    private DeviceScanner Plug(int interfaces = 1, double programOn = 1, int noAccess = 0) {
        // Each call resets the shared bus with the given options before a new scanner is made.
        // ProgramOffSeconds 0 leaves the off phase empty, which gives the summary's always or
        // never.
        SimulatedBus.Reset(new SimulationOptions {
            Interfaces = interfaces, NoAccess = noAccess, BootRoot = root, UnplugFile = Path.Combine(root, "unplug"),
            ProgramOnSeconds = programOn, ProgramOffSeconds = 0,
        });
        var scanner = new DeviceScanner(new LibUsbBackend());
        // The scanner is registered for disposal before it is handed back, so it is still disposed
        // if a later assert fails.
        owned.Add(scanner);
        return scanner;
    }

    private MonitorDevice Open(string board = "pico2", int interfaces = 1, double programOn = 1) {
        var scanner = Plug(interfaces, programOn);
        scanner.Scan();
        // Single throws unless exactly one scanned device reports this board. With two interfaces,
        // the other one reports pico.
        return scanner.Devices.Single(d => d.Info.Board == board);
    }

    /// <summary>
    /// Polls every 20 ms and returns the first value for which done holds. The condition is tested
    /// before the deadline, so a value that arrives right at the 10-second mark still passes; only
    /// a reading that never satisfies it fails with "timed out".
    /// </summary>
    private static T Until<T>(Func<T> read, Func<T, bool> done) {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        for (T value = read(); ; value = read()) {
            if (done(value)) return value;
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    public void Dispose() {
        // Scanners are disposed before the bus is reset to no interfaces, and the folder is
        // removed only after that reset.
        owned.ForEach(o => o.Dispose());
        SimulatedBus.Reset(new SimulationOptions { Interfaces = 0, BootRoot = root });
        Directory.Delete(root, true);
    }

    [Fact]
    public void ScanFindsTheInterfacesAndReadsWhatTheyAre() {
        var scanner = Plug(interfaces: 2);
        var arrived = new List<MonitorDevice>();
        scanner.DeviceArrived += (_, d) => arrived.Add(d);
        // Scanning twice checks that an already known device raises no second DeviceArrived: two
        // interfaces give two arrivals, not four.
        scanner.Scan();
        scanner.Scan();

        Assert.Equal(2, arrived.Count);
        // Sorting by board puts pico before pico2, so infos[0] is the two-host board whose port 1
        // can receive, and infos[1] is the one-host board.
        var infos = arrived.Select(d => d.Info).OrderBy(i => i.Board).ToList();
        Assert.All(infos, i => {
            // Both interfaces report protocol 10, two ports, the same firmware version and display
            // name, and all six capability flags.
            Assert.Equal((10, 2, "1.3.0", "JalneTec USB DMX Interface"), (i.ProtocolVersion, i.PortCount, i.FirmwareVersion, i.DisplayName));
            Assert.True(i.Capabilities.HasFlag(MonitorCapabilities.Identify | MonitorCapabilities.Settings | MonitorCapabilities.Rdm
                | MonitorCapabilities.LedTest | MonitorCapabilities.TestSend | MonitorCapabilities.Health));
        });
        Assert.Equal(("pico", 2, true), (infos[0].Board, infos[0].HostCount, infos[0].PortCanReceive(1)));
        Assert.Equal(("pico2", 1, false), (infos[1].Board, infos[1].HostCount, infos[1].PortCanReceive(1)));
        Assert.Equal("E66138935F2B1A2C", infos[1].SerialNumber);
        // Every interface reports the simulator's vendor and product IDs.
        Assert.All(arrived, d => Assert.Equal((SimulatedInterface.VendorId, SimulatedInterface.ProductId), (d.VendorId, d.ProductId)));
    }

    [Fact]
    public void StatusMovesWithTheDevice() {
        var device = Open();
        var first = device.GetStatus();
        // Waits until uptime is 300 ms past the first reading, so the message and frame counters
        // compared below have had time to grow.
        var later = Until(device.GetStatus, s => s.Uptime >= first.Uptime + TimeSpan.FromMilliseconds(300));

        var host = later.Hosts.Single();
        Assert.Equal((true, true, 3, (byte)40, (byte)177, (byte)16), (host.SerialPortOpen, host.Active, host.PortMask, host.OutputRate, host.BreakTime, host.MabTime));
        Assert.True(host.Messages > first.Hosts[0].Messages);
        Assert.NotNull(host.MessageAge);
        Assert.True(later.HealthProblems);
        Assert.False(later.Identifying);
        for (int p = 0; p < 2; p++) {
            var port = later.Ports[p];
            // With one interface, both ports are outputs served by host 0.
            Assert.Equal((PortMode.Output, PortDirection.Auto, true, false, true, 0), (port.Mode, port.Direction, port.Sending, port.Receiving, port.Rdm, port.Host));
            Assert.True(port.FramesSent > first.Ports[p].FramesSent);
            Assert.True(port.HostFrames > first.Ports[p].HostFrames);
        }

        // A second Open resets the bus with two interfaces and takes the pico board, where port 1
        // is an input fed by the second host.
        var split = Open("pico", interfaces: 2);
        var before = split.GetStatus();
        var after = Until(split.GetStatus, s => s.Uptime >= before.Uptime + TimeSpan.FromMilliseconds(300));
        Assert.Equal(2, after.Hosts.Count);
        var input = after.Ports[1];
        Assert.Equal((PortMode.Input, PortDirection.Input, false, true, 1), (input.Mode, input.Direction, input.Sending, input.Receiving, input.Host));
        Assert.True(input.FramesReceived > before.Ports[1].FramesReceived);
        Assert.NotNull(input.LastReceivedAge);
        // HostFor(1) hands back the very record in Hosts that port 1's Host index names.
        Assert.Same(after.Hosts[1], after.HostFor(1));
    }

    [Fact]
    public async Task FramesCarryTheLevels() {
        var device = Open();
        var output = await device.GetFrameAsync(0, FrameKind.Output);
        Assert.Equal((FrameKind.Output, 0, true, (byte)0, 512), (output.Kind, output.Port, output.Sending, output.StartCode, output.Channels.Length));
        // Port 0 is an output, so it holds no received frame.
        Assert.False(device.GetFrame(0, FrameKind.Received).HasFrame);

        var split = Open("pico", interfaces: 2);
        var received = split.GetFrame(1, FrameKind.Received);
        Assert.Equal((FrameKind.Received, 1, true, true, 512), (received.Kind, received.Port, received.Receiving, received.HasFrame, received.Channels.Length));
        // Waits for the received levels to differ from the first read, which shows the input keeps
        // taking new frames.
        Until(() => split.GetFrame(1, FrameKind.Received), f => !f.Data.AsSpan().SequenceEqual(received.Data));
    }

    [Fact]
    public void IdentifyShowsInTheStatusUntilStopped() {
        var device = Open();
        device.Identify(TimeSpan.FromSeconds(10));
        Assert.True(device.GetStatus().Identifying);
        // A zero duration stops identifying: the status reads false straight after.
        device.Identify(TimeSpan.Zero);
        Assert.False(device.GetStatus().Identifying);
    }

    [Fact]
    public void LedTestLightsTheColourAndStops() {
        var device = Open();
        device.LedTest(TimeSpan.FromSeconds(5), 10, 20, 30);
        // The simulator records the colour the device was told to show. A zero duration clears it
        // back to null.
        Assert.Equal(((byte)10, (byte)20, (byte)30), SimulatedBus.Interfaces[0].LedColor);
        device.LedTest(TimeSpan.Zero, 10, 20, 30);
        Assert.Null(SimulatedBus.Interfaces[0].LedColor);
    }

    [Fact]
    public async Task SettingsAreReadWrittenAndRefusedWhole() {
        var device = Open();
        var entries = await device.GetSettingsAsync();
        // Finds one entry by key and index. The index tells apart entries that share a key, as
        // with PortDirection index 1 below.
        SettingEntry Entry(IReadOnlyList<SettingEntry> list, byte key, byte index = 0) => list.Single(e => e.Key == key && e.Index == index);
        // A fresh device holds every known setting at its default.
        Assert.All(SettingInfo.All, info => Assert.Equal(info.Default, Entry(entries, info.Key).IntValue));
        Assert.Equal(2, Entry(entries, SettingKey.BreakUs).Value.Length);
        Assert.Equal(0, Entry(entries, SettingKey.PortDirection, 1).IntValue);

        // Both changes go out in one batch.
        await device.SetSettingsAsync([Entry(entries, SettingKey.OutputRate).WithValue(25), Entry(entries, SettingKey.BreakUs).WithValue(300)]);
        var saved = device.GetSettings();
        Assert.Equal((25, 300), (Entry(saved, SettingKey.OutputRate).IntValue, Entry(saved, SettingKey.BreakUs).IntValue));
        // The new output rate shows in the host's status, not only in the stored settings.
        Assert.Equal(25, device.GetStatus().Hosts[0].OutputRate);

        // This batch is refused as a whole: OutputRate still reads 25 afterwards, so neither value
        // was applied.
        Assert.Throws<MonitorRequestRefusedException>(() =>
            device.SetSettings([Entry(entries, SettingKey.OutputRate).WithValue(10), Entry(entries, SettingKey.BreakUs).WithValue(50)]));
        Assert.Equal(25, Entry(device.GetSettings(), SettingKey.OutputRate).IntValue);
        // An empty batch, and three copies of one 100-byte entry, are refused with
        // ArgumentException rather than the device's refusal.
        Assert.Throws<ArgumentException>(() => device.SetSettings([]));
        Assert.Throws<ArgumentException>(() => device.SetSettings(Enumerable.Repeat(new SettingEntry(SettingKey.OutputRate, 0, new byte[100]), 3)));
    }

    [Fact]
    public async Task TestSendHoldsTheLevelsUntilStopped() {
        // programOn 0 keeps the host program silent, so the only output on port 0 is what the test
        // sender puts there.
        var device = Open(programOn: 0);
        var levels = TestPatterns.Build(TestPattern.Red, 1, 512, 200);
        // await using disposes the sender when the test ends, even if an assert fails.
        await using var sender = new TestSender(device, 0);
        await sender.SendAsync(levels);
        // The device's output frame carries exactly the levels that were sent.
        Assert.Equal(levels, device.GetFrame(0, FrameKind.Output).Channels.ToArray());
        Assert.True(device.GetStatus().Ports[0].Testing);

        // The resends keep it going past the device's keepalive.
        await Task.Delay(MonitorRequest.TestSendKeepalive + TimeSpan.FromMilliseconds(600));
        Assert.True(device.GetStatus().Ports[0].Testing);

        await sender.StopAsync();
        Assert.False(sender.IsSending);
        Assert.False(device.GetStatus().Ports[0].Testing);
        // With the host program silent, stopping leaves port 0 with no output frame at all.
        Assert.False(device.GetFrame(0, FrameKind.Output).HasFrame);
    }

    [Fact]
    public async Task HealthProblemsAreRead() {
        var device = Open();
        // The simulated device reports exactly one problem.
        var problem = Assert.Single(await device.GetHealthAsync());
        Assert.Equal((HealthProblem.NoPartitionTable, HealthSeverity.Warning, false), (problem.Code, problem.Severity, problem.IsError));
        Assert.Contains("partition table", problem.Text);
    }

    [Fact]
    public void DeviceThatGoesAwayIsDisconnectedAndComesBackAsANewOne() {
        var scanner = Plug();
        List<MonitorDevice> arrived = [], removed = [];
        scanner.DeviceArrived += (_, d) => arrived.Add(d);
        scanner.DeviceRemoved += (_, d) => removed.Add(d);
        scanner.Scan();
        var device = arrived.Single();
        int disconnected = 0;
        device.Disconnected += (_, _) => disconnected++;

        SimulatedBus.Unplug(1);
        // After these failed calls, Disconnected has fired once and IsConnected is false, with no
        // scan in between.
        Assert.Throws<DeviceDisconnectedException>(device.GetStatus);
        Assert.Throws<DeviceDisconnectedException>(() => device.GetInfo());
        Assert.Equal((1, false), (disconnected, device.IsConnected));
        // Only the next scan reports the removal, and it reports the same object that arrived.
        scanner.Scan();
        Assert.Same(device, removed.Single());
        Assert.Empty(scanner.Devices);

        SimulatedBus.Replug(1);
        // After the replug, a scan raises a second arrival: a new MonitorDevice with its own Key
        // and the same serial number. The old object stays disconnected.
        scanner.Scan();
        Assert.Equal(2, arrived.Count);
        Assert.NotEqual(device.Key, arrived[1].Key);
        Assert.Equal(device.Info.SerialNumber, arrived[1].GetInfo().SerialNumber);
        Assert.Throws<DeviceDisconnectedException>(device.GetStatus);
    }

    [Fact]
    public void DeviceWithoutAccessFailsOnce() {
        var scanner = Plug(noAccess: 1);
        var failures = new List<DeviceScanError>();
        scanner.DeviceFailed += (_, e) => failures.Add(e);
        scanner.Scan();
        // Two scans give one failure for the interface without access, and it never enters
        // Devices.
        scanner.Scan();
        Assert.IsType<DevicePermissionException>(Assert.Single(failures).Error);
        Assert.Empty(scanner.Devices);
    }

    [Fact]
    public async Task FirmwareIsInstalledThroughTheBootLoader() {
        var scanner = Plug();
        scanner.Scan();
        var device = scanner.Devices.Single();
        // The updater finds boot drives by reading each folder under the temporary root, polling
        // every 50 ms.
        var updater = new FirmwareUpdater(() => [.. Directory.GetDirectories(root).Select(BootDrives.Read).OfType<BootDrive>()],
            pollInterval: TimeSpan.FromMilliseconds(50));
        // 512 zero bytes carry no UF2 block magic, so the updater refuses them and the device is
        // still connected afterwards.
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.InstallAsync(device, new byte[512], "zero.uf2"));
        Assert.True(device.IsConnected);

        // The text in the image's first payload names version 1.4.0 and board pico2.
        var drive = await updater.InstallAsync(device, Uf2Image("JALNETEC-FW version=1.4.0 board=pico2\n"), "new.uf2");
        Assert.Equal("RP2350", drive.BoardId);
        // Scans until the bus again holds a single device that is a new object. Its firmware
        // version comes from the image, its serial number is unchanged, and the boot drive's
        // folder is gone.
        var back = Until(() => { scanner.Scan(); return scanner.Devices; }, d => d.Count == 1 && d[0] != device);
        Assert.Equal(("1.4.0", "E66138935F2B1A2C"), (back[0].Info.FirmwareVersion, back[0].Info.SerialNumber));
        Assert.False(Directory.Exists(drive.Path));
    }

    /// <summary>A two-block UF2 image whose first payload starts with <paramref name="text"/>.</summary>
    internal static byte[] Uf2Image(string text = "") {
        // Each 512-byte block gets the UF2 format's two start magic words at offsets 0 and 4 and
        // its end magic word at 508, written in the machine's byte order. Every other header field
        // stays zero.
        var image = new byte[1024];
        for (int block = 0; block < 2; block++) {
            var span = image.AsSpan(block * 512, 512);
            BitConverter.TryWriteBytes(span, 0x0A324655u);
            BitConverter.TryWriteBytes(span[4..], 0x9E5D5157u);
            BitConverter.TryWriteBytes(span[508..], 0x0AB16F30u);
        }
        // Offset 32 is where a UF2 block's payload begins, so the ASCII text starts the first
        // block's data.
        Encoding.ASCII.GetBytes(text).CopyTo(image, 32);
        return image;
    }
}
