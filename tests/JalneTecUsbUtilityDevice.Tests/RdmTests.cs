/*
 * Exercises RDM two ways. RdmTests runs the fixture client over the full USB path: a simulated bus
 * with one interface whose host program stays silent, a DeviceScanner, and a controller from
 * MonitorRdmTransport for a chosen port. It checks discovery, reads, writes and each kind of
 * failure. RdmControllerTests puts RdmController straight on a simulated RDM line through
 * LineTransport, which records every packet and can rewrite or drop replies, to check muting
 * during discovery and each way a reply is rejected. Offsets used here follow the RDM packet
 * layout: message length at 2, destination UID at 3–8, source UID at 9–14, transaction at 15,
 * response type at 16, PID at 21–22 and data length at 23.
 */
using Haukcode.Rdm;
using Haukcode.Rdm.Packets.Management;
using Haukcode.Rdm.Packets.Product;
using Haukcode.Rdm.Packets.Sensors;
using Haukcode.Rdm.Packets.Status;
using JalneTec.UsbUtility.Device.LibUsb;
using JalneTec.UsbUtility.Device.Rdm;
using LibUsbDotNet.Simulation;

namespace JalneTec.UsbUtility.Device.Tests;

/// <summary>RDM through the library as the app joins it: LibUsbBackend, DeviceScanner, MonitorDevice, MonitorRdmTransport.</summary>
[Collection("Simulated bus")]
public sealed class RdmTests : IDisposable
{
    /// <summary>
    /// Temporary folder for the bus's boot root and unplug file; Dispose deletes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("jalnetec-rdm-").FullName;
    private readonly DeviceScanner scanner;
    private readonly MonitorDevice device;

    public RdmTests()
    {
        // ProgramOnSeconds 0 keeps the host program from sending during the tests.
        SimulatedBus.Reset(new SimulationOptions
        {
            Interfaces = 1, BootRoot = root, UnplugFile = Path.Combine(root, "unplug"), ProgramOnSeconds = 0, ProgramOffSeconds = 1,
        });
        scanner = new DeviceScanner(new LibUsbBackend());
        scanner.Scan();
        // Each test gets its own scan of the freshly reset bus and must find its one interface.
        device = Assert.Single(scanner.Devices);
    }

    public void Dispose()
    {
        scanner.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each call builds a new client and controller on the same device. Port 5, used in one test,
    /// is a port the interface lacks.
    /// </summary>
    private RdmFixtureClient Client(int port = 0) => new(MonitorRdmTransport.CreateController(device, port));

    [Fact]
    public async Task Discovery_finds_the_fixtures_and_reads_them()
    {
        var client = Client();
        var ids = await client.DiscoverAsync();
        Assert.Equal(3, ids.Count);
        // Three fixtures answer, and the list comes back sorted by manufacturer ID, then device
        // ID.
        Assert.Equal(ids.OrderBy(i => i.ManufacturerId).ThenBy(i => i.DeviceId), ids);

        var infos = new List<RdmFixtureInfo>();
        foreach (var id in ids) infos.Add(await client.ReadInfoAsync(id));
        var spot = infos.Single(i => i.Model == "Spot 250 moving head");
        Assert.Equal(("Nordlys Lighting", "Spot left", "2.4.1"), (spot.Manufacturer, spot.Label, spot.Software));
        // The footprint of 16 is that of personality 1, "Standard", in the list read below.
        Assert.Equal((ProductCategories.FixtureMovingYoke, (ushort)16, (byte)1, (byte)3, (ushort)1, (byte)2),
            (spot.Category, spot.Footprint, spot.Personality, spot.PersonalityCount, spot.StartAddress, spot.SensorCount));
        Assert.True(spot.Supports(RdmParameters.LampHours));

        var details = await client.ReadDetailsAsync(spot);
        Assert.Equal(["Standard", "Extended", "Basic"], details.Personalities.Select(p => p.Description));
        Assert.Equal([16, 24, 8], details.Personalities.Select(p => (int)p.Footprint));
        Assert.Equal(["Head temperature", "Mains voltage"], details.Sensors.Select(s => s.Description));
        var temperature = details.Sensors[0];
        Assert.Equal((SensorDefinition.SensorTypes.Temperature, SensorDefinition.SensorUnit.UnitCentigrade, (short)-20, (short)120),
            (temperature.Type, temperature.Unit, temperature.RangeMin, temperature.RangeMax));
        // The temperature reading falls within the range the sensor declares.
        Assert.InRange(temperature.Value!.Value, temperature.RangeMin, temperature.RangeMax);
        Assert.Equal(((uint?)1234, (uint?)321, (bool?)false), (details.DeviceHours, details.LampHours, details.Identifying));
        var status = Assert.Single(details.Status);
        Assert.Equal((StatusTypes.StStatusWarning, "Fan 1 slow: 1800 rpm"), (status.Type, status.Text));

        // Refreshing the sensors keeps their order and reads new values.
        var refreshed = await client.ReadSensorValuesAsync(spot.Id, details.Sensors);
        // Refreshing returns the given sensors in the same order with fresh values; the
        // temperature has moved since the first read.
        Assert.Equal(details.Sensors.Select(s => s.Number), refreshed.Select(s => s.Number));
        Assert.All(refreshed, s => Assert.NotNull(s.Value));
        Assert.NotEqual(temperature.Value, refreshed[0].Value);

        // A fixture without lamp hours is not asked for them, and its empty status list stays empty.
        var par = infos.Single(i => i.Model == "Par 18 LED");
        // This fixture reports no lamp-hours support, so LampHours stays null.
        var parDetails = await client.ReadDetailsAsync(par);
        Assert.Null(parDetails.LampHours);
        Assert.Empty(parDetails.Status);
    }

    [Fact]
    public async Task What_is_set_reads_back()
    {
        var client = Client();
        var spot = (await ReadAllAsync(client)).Single(i => i.Model.StartsWith("Spot"));

        await client.SetLabelAsync(spot.Id, "Truss 2");
        await client.SetStartAddressAsync(spot.Id, 101);
        await client.SetPersonalityAsync(spot.Id, 2);
        await client.SetIdentifyAsync(spot.Id, true);

        var read = await client.ReadInfoAsync(spot.Id);
        // Personality 2 is the 24-channel one, so starting at 101 the last channel is 101 + 24 − 1
        // = 124.
        Assert.Equal(("Truss 2", (ushort)101, (byte)2, (ushort)24, 124), (read.Label, read.StartAddress, read.Personality, read.Footprint, read.LastChannel));
        Assert.True((await client.ReadDetailsAsync(read)).Identifying);
    }

    [Fact]
    public async Task Refusals_silence_and_unsent_requests_surface_as_their_exceptions()
    {
        var client = Client();
        var hazer = (await ReadAllAsync(client)).Single(i => i.Manufacturer == "Fogworks");

        // Start address 600 and, below, personality 9 are both outside this fixture's range and
        // come back as NACKs with DataOutOfRange.
        var nack = await Assert.ThrowsAsync<RdmNackException>(() => client.SetStartAddressAsync(hazer.Id, 600));
        Assert.Equal(NackReason.DataOutOfRange, nack.Reason);
        nack = await Assert.ThrowsAsync<RdmNackException>(() => client.SetPersonalityAsync(hazer.Id, 9));
        Assert.Equal(NackReason.DataOutOfRange, nack.Reason);

        // DEVICE_INFO is not read through TryGetAsync: a silent UID fails the whole read.
        await Assert.ThrowsAsync<TimeoutException>(() => client.ReadInfoAsync(new UId(0x7FF0, 0x12345678)));

        // The interface refuses RDM on a port it does not have.
        var notSent = await Assert.ThrowsAsync<RdmNotSentException>(() => Client(5).ReadInfoAsync(hazer.Id));
        // The reason carries the interface's refusal text.
        Assert.Contains("refused", notSent.Reason);
    }

    [Fact]
    public async Task Without_a_supported_list_every_parameter_is_asked_and_refusals_read_as_missing()
    {
        var client = Client();
        var hazer = (await ReadAllAsync(client)).Single(i => i.Manufacturer == "Fogworks");

        // The hazer has no lamp: its NACK leaves LampHours null. Status descriptions are not asked for.
        var details = await client.ReadDetailsAsync(hazer with { Supported = null! });
        Assert.Null(details.LampHours);
        Assert.Equal(15u, details.DeviceHours);
        // Without the list, no status description is asked for, so the text is built from the raw
        // status ID and data. With the list, as in the next line, the fixture's own description is
        // read.
        Assert.Equal("Status 0x8002 (data 80, 0)", Assert.Single(details.Status).Text);
        Assert.Equal("Fluid at 80 percent", Assert.Single((await client.ReadDetailsAsync(hazer)).Status).Text);
    }

    private static async Task<List<RdmFixtureInfo>> ReadAllAsync(RdmFixtureClient client)
    {
        var infos = new List<RdmFixtureInfo>();
        foreach (var id in await client.DiscoverAsync()) infos.Add(await client.ReadInfoAsync(id));
        return infos;
    }
}

/// <summary>The controller's own rules, on a line of simulated fixtures without the USB path.</summary>
public sealed class RdmControllerTests
{
    private static readonly UId Me = new(0x0744, 0x00000001);

    /// <summary>Puts packets on a SimulatedRdmLine; <see cref="Change"/> may alter what comes back.</summary>
    private sealed class LineTransport(SimulatedRdmLine line) : IRdmTransport
    {
        /// <summary>
        /// Every packet sent, paired with whether it went as a discovery unique branch.
        /// </summary>
        public List<(byte[] Packet, bool Dub)> Sent { get; } = [];

        /// <summary>
        /// When set, rewrites a reply the line gave; returning null turns that reply into silence.
        /// </summary>
        public Func<byte[], byte[]?>? Change { get; set; }

        public Task<RdmTransportResult> SendAsync(ReadOnlyMemory<byte> packet, bool discoveryUniqueBranch, CancellationToken cancellationToken)
        {
            Sent.Add((packet.ToArray(), discoveryUniqueBranch));
            var (outcome, data) = line.Transact(discoveryUniqueBranch, packet.ToArray());
            // Change is applied only to outcome 0, the case mapped to a reply. Otherwise 2 maps to
            // Sent, 3 with data to Heard, and anything else, including 3 without data, to NoReply.
            if (outcome == 0 && Change is not null) return Task.FromResult(Change(data) is { } changed ? RdmTransportResult.Reply(changed) : RdmTransportResult.NoReply);
            return Task.FromResult(outcome switch
            {
                0 => RdmTransportResult.Reply(data),
                2 => RdmTransportResult.Sent,
                3 when data.Length > 0 => RdmTransportResult.Heard(data),
                _ => RdmTransportResult.NoReply,
            });
        }
    }

    /// <summary>
    /// Reads the destination UID from bytes 3 to 8, big-endian: two bytes of manufacturer ID, then
    /// four of device ID.
    /// </summary>
    private static UId Destination(byte[] packet) => new((ushort)(packet[3] << 8 | packet[4]), (uint)(packet[5] << 24 | packet[6] << 16 | packet[7] << 8 | packet[8]));

    /// <summary>
    /// Reads the PID from bytes 21 and 22, high byte first.
    /// </summary>
    private static ushort Pid(byte[] packet) => (ushort)(packet[21] << 8 | packet[22]);

    [Fact]
    public async Task Discovery_splits_collisions_mutes_what_it_finds_and_unmutes()
    {
        var transport = new LineTransport(new SimulatedRdmLine(0, "ABC123"));
        var controller = new RdmController(transport, Me);

        // Discovery that un-mutes first finds each of the three fixtures once.
        var found = await controller.DiscoverAsync(true);
        Assert.Equal(3, found.Count);
        Assert.Equal(3, found.Distinct().Count());
        // Colliding answers were never taken for a UID: every DISC_MUTE went to a fixture that exists.
        var mutes = transport.Sent.Where(s => Pid(s.Packet) == 0x0002).Select(s => Destination(s.Packet)).ToList();
        Assert.All(mutes, id => Assert.Contains(id, found));
        // Only DISC_UNIQUE_BRANCH packets (PID 0x0001) go out with the discovery flag, and the
        // first packet of all is DISC_UN_MUTE (0x0003).
        Assert.All(transport.Sent, s => Assert.Equal(Pid(s.Packet) == 0x0001, s.Dub));
        Assert.Equal(0x0003, Pid(transport.Sent[0].Packet));

        // Muted fixtures stay silent to a discovery that does not un-mute first, until UnMuteAllAsync.
        Assert.Empty(await controller.DiscoverAsync(false));
        await controller.UnMuteAllAsync();
        Assert.Equivalent(found, await controller.DiscoverAsync(false));

        // A fixture that never answers its DISC_MUTE is not listed, and discovery still ends.
        var deaf = found[0];
        // Skipping 6 bytes moves the reply's source UID (bytes 9 to 14) onto Destination's
        // offsets. So this drops the DISC_MUTE reply that comes from the first fixture found.
        transport.Change = reply => Pid(reply) == 0x0002 && Destination(reply.AsSpan(6).ToArray()) == deaf ? null : reply;
        Assert.Equivalent(found.Skip(1), await controller.DiscoverAsync(true));
    }

    /// <summary>
    /// Each rewrite breaks one thing in the DEVICE_INFO reply: a flipped checksum bit, a
    /// transaction number one off, a changed source UID byte, response type 0x01, 10 data bytes, a
    /// packet cut to 20 bytes, or no reply. Resum and Shorten mend the checksum, so only the named
    /// field is wrong.
    /// </summary>
    public static TheoryData<string, Func<byte[], byte[]?>, Type> BrokenReplies => new()
    {
        { "checksum", r => { r[^1] ^= 1; return r; }, typeof(InvalidPacketException) },
        { "transaction", r => Resum(r, 15, (byte)(r[15] + 1)), typeof(InvalidPacketException) },
        { "source", r => Resum(r, 14, (byte)(r[14] ^ 1)), typeof(InvalidPacketException) },
        { "ack timer", r => Resum(r, 16, 0x01), typeof(InvalidPacketException) },
        { "short data", r => Shorten(r), typeof(InvalidPacketException) },
        { "truncated", r => r[..20], typeof(InvalidPacketException) },
        { "silence", _ => null, typeof(TimeoutException) },
    };

    [Theory]
    [MemberData(nameof(BrokenReplies))]
    public async Task Broken_or_missing_replies_are_rejected(string what, Func<byte[], byte[]?> change, Type expected)
    {
        var line = new SimulatedRdmLine(0, "ABC123");
        var transport = new LineTransport(line);
        var controller = new RdmController(transport, Me);
        // Discovery runs before any change is set, so it sees sound replies.
        var id = (await controller.DiscoverAsync(true))[0];
        // The reply is sound before it is changed.
        Assert.NotEqual(0, (await controller.GetAsync<DeviceInfo.GetReply>(new DeviceInfo.Get(), id)).DmxFootprint);

        transport.Change = change;
        var thrown = await Record.ExceptionAsync(() => controller.GetAsync<DeviceInfo.GetReply>(new DeviceInfo.Get(), id));
        // Record.ExceptionAsync gives null when nothing throws, and the type is compared exactly,
        // so a subclass of the expected exception would fail too.
        Assert.True(thrown?.GetType() == expected, $"{what}: {thrown}");
    }

    [Fact]
    public async Task Nack_carries_its_reason_and_unsent_its_cause()
    {
        var transport = new LineTransport(new SimulatedRdmLine(0, "ABC123"));
        var controller = new RdmController(transport, Me);
        var ids = await controller.DiscoverAsync(true);
        // The fixture with manufacturer ID 0x7FF1 NACKs a lamp-hours request with UnknownPid.
        var nack = await Assert.ThrowsAsync<RdmNackException>(() => controller.GetAsync<Haukcode.Rdm.Packets.Power.LampHours.GetReply>(
            new Haukcode.Rdm.Packets.Power.LampHours.Get(), ids.Single(i => i.ManufacturerId == 0x7FF1)));
        Assert.Equal(NackReason.UnknownPid, nack.Reason);

        var unsent = new RdmController(new Refusing(), Me);
        // A transport that refuses to send makes discovery throw RdmNotSentException carrying the
        // transport's reason.
        Assert.Equal("line down", (await Assert.ThrowsAsync<RdmNotSentException>(() => unsent.DiscoverAsync(true))).Reason);
    }

    private sealed class Refusing : IRdmTransport
    {
        public Task<RdmTransportResult> SendAsync(ReadOnlyMemory<byte> packet, bool discoveryUniqueBranch, CancellationToken cancellationToken)
            => Task.FromResult(RdmTransportResult.NotSent("line down"));
    }

    /// <summary>Sets one byte and mends the checksum, so only that field is wrong.</summary>
    private static byte[] Resum(byte[] reply, int at, byte value)
    {
        reply[at] = value;
        return Mend(reply);
    }

    /// <summary>DEVICE_INFO cut to 10 bytes of data, framed and summed correctly.</summary>
    private static byte[] Shorten(byte[] reply)
    {
        // Keeps 24 header bytes, 10 data bytes and 2 checksum bytes, then sets the message length
        // at byte 2 to 34 and the data length at byte 23 to 10.
        var cut = reply[..(24 + 10 + 2)];
        cut[2] = 24 + 10;
        cut[23] = 10;
        return Mend(cut);
    }

    private static byte[] Mend(byte[] reply)
    {
        var sum = 0;
        // The RDM checksum is the plain sum of the first message-length bytes, written high byte
        // then low right after them. A 34-byte message, for example, gets its sum at bytes 34 and
        // 35.
        for (var i = 0; i < reply[2]; i++) sum += reply[i];
        reply[reply[2]] = (byte)(sum >> 8);
        reply[reply[2] + 1] = (byte)sum;
        return reply;
    }
}
