// Stand-in for the RDM fixtures on a simulated interface's DMX line (part of the LibUsbDotNet stand-in).
using System.Text;

namespace LibUsbDotNet.Simulation;

/// <summary>The RDM responders wired to one DMX port of a simulated interface.</summary>
public sealed class SimulatedRdmLine
{
    private const byte Reply = 0, NoReply = 1, Sent = 2, Heard = 3;
    private const ushort UnknownPid = 0, FormatError = 1, UnsupportedCommandClass = 5, DataOutOfRange = 6, SubDeviceOutOfRange = 9;
    private const ulong AllDevices = 0xFFFF_FFFF;

    private readonly List<Fixture> fixtures = [];
    private readonly Lock gate = new();

    /// <summary>The line of <paramref name="port"/> on the interface with serial number <paramref name="serial"/>.</summary>
    public SimulatedRdmLine(int port, string serial)
    {
        // Port A carries the fixtures; their device ids come from the serial, so two interfaces' fixtures differ.
        if (port != 0) return;
        uint hash = 2166136261;
        foreach (var c in serial) hash = (hash ^ c) * 16777619;
        fixtures.Add(new(0x7FF0, hash, "Nordlys Lighting", "Spot 250 moving head", "2.4.1", 0x00020401, 0x0250, 0x0102, "Spot left", 1,
            [(16, "Standard"), (24, "Extended"), (8, "Basic")],
            [new(0x00, 0x01, 0x00, -20, 120, 42, "Head temperature"), new(0x01, 0x04, 0x00, 0, 300, 230, "Mains voltage")],
            1234, 321, [(0x03, 0x8001, 1, 1800, "Fan %d slow: %d rpm")]));
        fixtures.Add(new(0x7FF0, hash ^ 0x80000000, "Nordlys Lighting", "Par 18 LED", "1.0.7", 0x00010007, 0x0018, 0x0101, "Wash 1", 17,
            [(4, "RGBW"), (5, "RGBW + dimmer")],
            [new(0x00, 0x01, 0x01, 0, 1000, 355, "LED temperature")],
            87, null, []));
        fixtures.Add(new(0x7FF1, hash >> 4, "Fogworks", "Hazer H1", "0.9", 0x00000900, 0x0001, 0x0401, "", 100,
            [(1, "Output"), (2, "Output + fan")],
            [new(0x7F, 0x21, 0x00, 0, 100, 80, "Fluid level")],
            15, null, [(0x02, 0x8002, 80, 0, "Fluid at %d percent")]));
    }

    /// <summary>
    /// Puts <paramref name="packet"/> (a whole E1.20 packet, start code 0xCC to checksum) on the line.
    /// Returns the outcome as the firmware reports it (0 Reply, 1 NoReply, 2 Sent, 3 Heard, 4 NotSent) and
    /// what came back: the whole reply packet for Reply, the raw bytes heard for Heard, nothing otherwise.
    /// </summary>
    public (byte Outcome, byte[] Data) Transact(bool discovery, byte[] packet)
    {
        // A responder ignores a packet that is short, not RDM, or fails its checksum.
        if (packet.Length < 26 || packet[0] != 0xCC || packet[1] != 0x01 || packet[2] < 24 || packet.Length < packet[2] + 2
            || Sum(packet.AsSpan(0, packet[2])) != U16(packet, packet[2]) || 24 + packet[23] > packet[2])
            return (discovery ? Heard : NoReply, []);
        var dest = U48(packet, 3);
        byte command = packet[20];
        var pid = U16(packet, 21);
        var data = packet.AsSpan(24, packet[23]).ToArray();
        var broadcast = (dest & AllDevices) == AllDevices;
        using var _ = gate.EnterScope();
        var addressed = fixtures.Where(f => f.Uid == dest || broadcast && (dest >> 32 == 0xFFFF || dest >> 32 == f.Uid >> 32)).ToList();

        if (command == 0x10 && pid == 0x0001)
        {
            // DISC_UNIQUE_BRANCH: every unmuted fixture in the branch answers at once; more than one garble each other.
            if (data.Length != 12) return (Heard, []);
            ulong low = U48(data, 0), high = U48(data, 6);
            var heard = fixtures.Where(f => !f.Muted && f.Uid >= low && f.Uid <= high).Select(f => Encode(f.Uid)).ToList();
            return (Heard, heard.Count == 0 ? [] : heard.Aggregate((a, b) => a.Zip(b, (x, y) => (byte)(x | y)).ToArray()));
        }

        byte[]? reply = null;
        foreach (var f in addressed)
        {
            byte type = 0;
            byte[] answer;
            try
            {
                answer = command switch
                {
                    0x10 when pid is 0x0002 or 0x0003 => Mute(f, pid == 0x0002),
                    _ when U16(packet, 18) != 0 => throw new Nack(SubDeviceOutOfRange),
                    0x20 => Get(f, pid, data),
                    0x30 => Set(f, pid, data),
                    _ => throw new Nack(UnsupportedCommandClass),
                };
            }
            catch (Nack nack)
            {
                (type, answer) = (2, [(byte)(nack.Reason >> 8), (byte)nack.Reason]);
            }

            reply = Build(f, packet, type, answer);
        }

        return broadcast ? (Sent, []) : reply is null ? (NoReply, []) : (Reply, reply);
    }

    private static byte[] Mute(Fixture f, bool mute)
    {
        f.Muted = mute;
        return [0, 0];
    }

    private static byte[] Get(Fixture f, ushort pid, byte[] data)
    {
        if (f.Knows(pid)) Need(data, pid switch { 0x00E1 or 0x0200 or 0x0201 or 0x0030 => 1, 0x0031 => 2, _ => 0 });
        return pid switch
        {
            0x0050 => f.Supported.SelectMany(p => Word(p)).ToArray(),
            // DEVICE_INFO: protocol 1.0, model, category, software id, footprint, personality and count, address, sub-devices, sensors.
            0x0060 => [1, 0, .. Word(f.ModelId), .. Word(f.Category), (byte)(f.SoftwareId >> 24), (byte)(f.SoftwareId >> 16), .. Word((ushort)f.SoftwareId),
                .. Word(f.Footprint), f.Personality, (byte)f.Personalities.Length, .. Word(f.Address), 0, 0, (byte)f.Sensors.Length],
            0x0080 => Ascii(f.Model),
            0x0081 => Ascii(f.Manufacturer),
            0x0082 => Ascii(f.Label),
            0x00C0 => Ascii(f.Software),
            0x00E0 => [f.Personality, (byte)f.Personalities.Length],
            0x00E1 when data[0] >= 1 && data[0] <= f.Personalities.Length => [data[0], .. Word(f.Personalities[data[0] - 1].Slots), .. Ascii(f.Personalities[data[0] - 1].Name)],
            0x00F0 => Word(f.Address),
            // SENSOR_DEFINITION: type, unit, prefix, range, normal range (the same), no recorded values, description.
            0x0200 when data[0] < f.Sensors.Length => [data[0], f.Sensors[data[0]].Type, f.Sensors[data[0]].Unit, f.Sensors[data[0]].Prefix,
                .. Word((ushort)f.Sensors[data[0]].Min), .. Word((ushort)f.Sensors[data[0]].Max), .. Word((ushort)f.Sensors[data[0]].Min),
                .. Word((ushort)f.Sensors[data[0]].Max), 0, .. Ascii(f.Sensors[data[0]].Name)],
            // SENSOR_VALUE: present, lowest, highest, recorded (the last three unsupported: 0). The value moves with each read.
            0x0201 when data[0] < f.Sensors.Length => [data[0], .. Word((ushort)(f.Sensors[data[0]].Base + f.Sensors[data[0]].Reads++ % 5)), 0, 0, 0, 0, 0, 0],
            0x0400 => Long(f.DeviceHours),
            0x0401 when f.LampHours is { } hours => Long(hours),
            // STATUS_MESSAGES: the messages of the asked severity and worse; GET_LAST_MESSAGE gives them all again.
            0x0030 when data[0] is >= 1 and <= 4 => f.Status.Where(m => data[0] == 1 || m.Type >= data[0])
                .SelectMany(m => (byte[])[0, 0, m.Type, .. Word(m.Id), .. Word((ushort)m.Data1), .. Word((ushort)m.Data2)]).ToArray(),
            0x0031 when f.Status.FirstOrDefault(m => m.Id == U16(data, 0)).Text is { } text => Ascii(text),
            0x1000 => [f.Identify ? (byte)1 : (byte)0],
            _ => throw new Nack(f.Knows(pid) ? DataOutOfRange : UnknownPid),
        };
    }

    private static byte[] Set(Fixture f, ushort pid, byte[] data)
    {
        switch (pid)
        {
            case 0x0082 when data.Length <= 32:
                f.Label = Encoding.ASCII.GetString(data);
                break;
            case 0x00E0:
                Need(data, 1);
                f.Personality = data[0] >= 1 && data[0] <= f.Personalities.Length ? data[0] : throw new Nack(DataOutOfRange);
                break;
            case 0x00F0:
                Need(data, 2);
                f.Address = U16(data, 0) is >= 1 and <= 512 and var address ? address : throw new Nack(DataOutOfRange);
                break;
            case 0x1000:
                Need(data, 1);
                f.Identify = data[0] <= 1 ? data[0] == 1 : throw new Nack(DataOutOfRange);
                break;
            default:
                throw new Nack(pid == 0x0082 ? FormatError : f.Knows(pid) ? UnsupportedCommandClass : UnknownPid);
        }

        return [];
    }

    /// <summary>A reply to <paramref name="request"/> from <paramref name="f"/>, checksum included.</summary>
    private static byte[] Build(Fixture f, byte[] request, byte type, byte[] data)
    {
        byte[] p = [0xCC, 0x01, (byte)(24 + data.Length), .. request.AsSpan(9, 6), .. Word((ushort)(f.Uid >> 32)), .. Long((uint)f.Uid),
            request[15], type, 0, request[18], request[19], (byte)(request[20] + 1), request[21], request[22], (byte)data.Length, .. data];
        return [.. p, .. Word(Sum(p))];
    }

    /// <summary>The discovery response: 7 preamble bytes, the separator, then UID and checksum with each byte sent as b|0xAA, b|0x55.</summary>
    private static byte[] Encode(ulong uid)
    {
        var e = new List<byte> { 0xFE, 0xFE, 0xFE, 0xFE, 0xFE, 0xFE, 0xFE, 0xAA };
        for (var shift = 40; shift >= 0; shift -= 8) e.AddRange([(byte)((uid >> shift) | 0xAA), (byte)((uid >> shift) | 0x55)]);
        var sum = Sum(e.ToArray().AsSpan(8));
        e.AddRange([(byte)((sum >> 8) | 0xAA), (byte)((sum >> 8) | 0x55), (byte)(sum | 0xAA), (byte)(sum | 0x55)]);
        return [.. e];
    }

    private static void Need(byte[] data, int length)
    {
        if (data.Length != length) throw new Nack(FormatError);
    }

    private static ushort Sum(ReadOnlySpan<byte> bytes)
    {
        var sum = 0;
        foreach (var b in bytes) sum += b;
        return (ushort)sum;
    }

    private static ushort U16(byte[] d, int at) => (ushort)((d[at] << 8) | d[at + 1]);

    private static ulong U48(byte[] d, int at) => ((ulong)U16(d, at) << 32) | ((ulong)U16(d, at + 2) << 16) | U16(d, at + 4);

    private static byte[] Word(ushort value) => [(byte)(value >> 8), (byte)value];

    private static byte[] Long(uint value) => [.. Word((ushort)(value >> 16)), .. Word((ushort)value)];

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    private sealed class Nack(ushort reason) : Exception
    {
        public ushort Reason { get; } = reason;
    }

    private sealed class Sensor(byte type, byte unit, byte prefix, short min, short max, short @base, string name)
    {
        public byte Type => type;

        public byte Unit => unit;

        public byte Prefix => prefix;

        public short Min => min;

        public short Max => max;

        public short Base => @base;

        public string Name => name;

        public int Reads { get; set; }
    }

    private sealed class Fixture(ushort manufacturerId, uint deviceId, string manufacturer, string model, string software, uint softwareId,
        ushort modelId, ushort category, string label, ushort address, (ushort Slots, string Name)[] personalities, Sensor[] sensors,
        uint deviceHours, uint? lampHours, (byte Type, ushort Id, short Data1, short Data2, string Text)[] status)
    {
        public ulong Uid { get; } = ((ulong)manufacturerId << 32) | deviceId;

        public string Manufacturer => manufacturer;

        public string Model => model;

        public string Software => software;

        public uint SoftwareId => softwareId;

        public ushort ModelId => modelId;

        public ushort Category => category;

        public string Label { get; set; } = label;

        public ushort Address { get; set; } = address;

        public (ushort Slots, string Name)[] Personalities => personalities;

        public byte Personality { get; set; } = 1;

        /// <summary>The footprint follows the personality.</summary>
        public ushort Footprint => Personalities[Personality - 1].Slots;

        public Sensor[] Sensors => sensors;

        public uint DeviceHours => deviceHours;

        public uint? LampHours => lampHours;

        public (byte Type, ushort Id, short Data1, short Data2, string Text)[] Status => status;

        public bool Identify { get; set; }

        public bool Muted { get; set; }

        /// <summary>SUPPORTED_PARAMETERS: the optional PIDs this fixture answers (the required ones are not listed).</summary>
        public ushort[] Supported { get; } = [0x0080, 0x0081, 0x0082, 0x00E0, 0x00E1, 0x0200, 0x0201, 0x0400, .. lampHours is null ? (ushort[])[] : [0x0401], 0x0030, 0x0031];

        public bool Knows(ushort pid) => pid is 0x0050 or 0x0060 or 0x00C0 or 0x00F0 or 0x1000 || Supported.Contains(pid);
    }
}
