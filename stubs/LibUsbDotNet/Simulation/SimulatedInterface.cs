// Stand-in for one JalneTec USB DMX interface on the simulated bus: its monitor and reset interfaces.
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Text;
using LibUsbDotNet.Info;
using LibUsbDotNet.LibUsb;

namespace LibUsbDotNet.Simulation;

/// <summary>
/// One simulated interface: two DMX ports, a host program sending to it over its serial port in a cycle
/// (<see cref="SimulationOptions.ProgramOnSeconds"/>), and the monitor requests answered from that state.
/// </summary>
public sealed class SimulatedInterface
{
    public const ushort VendorId = 0x1209, ProductId = 0x7A10;
    const byte MonitorItf = 2, ResetItf = 3, Ports = 2, PortDirection = 0x01, SerialPortPerDmxPort = 0x0B;
    const uint Never = 0xFFFFFFFF;
    const double ProgramRate = 30, Fastest = 44;
    static readonly TimeSpan Keepalive = TimeSpan.FromSeconds(2), RestartTime = TimeSpan.FromSeconds(2);

    /// <summary>The global settings (index 0) as the library's SettingInfo lists them: key, min, max, default.</summary>
    static readonly (byte Key, int Min, int Max, int Default)[] Globals =
    [
        (0x02, 0, 65535, 0), (0x03, 0, 1, 1), (0x04, 0, 40, 40), (0x05, 0, 1, 0), (0x06, 0, 1, 1), (0x07, 0, 1000, 0),
        (0x08, 0, 2, 0), (0x09, 92, 1355, 177), (0x0A, 12, 1355, 16), (0x0B, 0, 1, 0), (0x0C, 0, 100, 40),
    ];

    readonly Dictionary<(byte Key, byte Index), int> settings = [];
    readonly SimulatedRdmLine[] lines;
    internal bool Unplugged, FileUnplugged;
    bool wasPresent;
    int session;
    byte address;
    TimeSpan returnAt;
    string? drive;
    long driveFileLength = -1;

    // What happened since the interface last came onto the bus.
    TimeSpan boot, last, lastMessage, identifyUntil, ledUntil, rdmDone;
    readonly double[] messages = new double[2], sent = new double[Ports], received = new double[Ports], hostFrames = new double[Ports];
    readonly uint[] testSends = new uint[Ports];
    readonly byte[]?[] tests = new byte[Ports][];
    readonly TimeSpan[] testAt = new TimeSpan[Ports];
    byte rdmState, rdmOutcome, rdmKind;
    byte[] rdmData = [];

    internal SimulatedInterface(int number)
    {
        Number = number;
        Board = number == 1 ? "pico2" : "pico";
        Serial = number == 1 ? "E66138935F2B1A2C" : "E6614C311B7A3D21";
        foreach (var (key, _, _, value) in Globals) settings[(key, 0)] = value;
        settings[(SerialPortPerDmxPort, 0)] = number == 2 ? 1 : 0;
        settings[(PortDirection, 0)] = 0;
        settings[(PortDirection, 1)] = number == 2 ? 1 : 0;
        lines = [.. Enumerable.Range(0, Ports).Select(p => new SimulatedRdmLine(p, Serial))];
    }

    public int Number { get; }
    public string Board { get; }
    public string Serial { get; }
    public string FirmwareVersion { get; private set; } = "1.3.0";
    public bool InBootLoader { get; private set; }

    /// <summary>The colour of a running LED test, or null.</summary>
    public (byte Red, byte Green, byte Blue)? LedColor => SimulatedBus.Now < ledUntil ? led : null;

    (byte, byte, byte) led;

    internal bool Present => wasPresent;

    bool Split => settings[(SerialPortPerDmxPort, 0)] == 1;

    int Hosts => Split ? 2 : 1;

    internal bool Alive(int handleSession) => wasPresent && handleSession == session;

    internal UsbDevice Handle()
    {
        // Serial interfaces 0/1 (and 4/5 for the second host), the monitor interface and the reset interface.
        List<UsbInterfaceInfo> itfs =
        [
            new(0, ClassCode.Comm, 2, 0), new(1, ClassCode.Data, 0, 0),
            new(MonitorItf, ClassCode.VendorSpec, 0x44, 0x01), new(ResetItf, ClassCode.VendorSpec, 0x00, 0x01),
        ];
        if (Split) itfs.AddRange([new(4, ClassCode.Comm, 2, 0), new(5, ClassCode.Data, 0, 0)]);
        return new UsbDevice(this, session, address, new ReadOnlyCollection<UsbConfigInfo>([new UsbConfigInfo(itfs)]));
    }

    /// <summary>Leaves or joins the bus as its state says, and moves the counters on to <paramref name="now"/>.</summary>
    internal void Update(TimeSpan now)
    {
        bool present = !Unplugged && !FileUnplugged && !InBootLoader && now >= returnAt;
        if (present != wasPresent)
        {
            wasPresent = present;
            // Handles opened before stay dead: they belong to an earlier session.
            session++;
            if (present) Arrive(now);
        }

        if (!present) return;
        double dt = (now - last).TotalSeconds;
        last = now;
        bool program = ProgramSending(now - boot);
        if (program) lastMessage = now;
        for (int h = 0; h < Hosts && program; h++) messages[h] += dt * ProgramRate;
        for (int p = 0; p < Ports; p++)
        {
            if (tests[p] is not null && now - testAt[p] > Keepalive) tests[p] = null;
            if (IsInput(p))
            {
                received[p] += dt * Rate(0x0C);
            }
            else if (Output(p) is not null)
            {
                sent[p] += dt * Rate(0x04);
                if (program) hostFrames[p] += dt * ProgramRate;
            }
        }

        if (rdmState == 1 && now >= rdmDone) rdmState = 2;
    }

    void Arrive(TimeSpan now)
    {
        address = SimulatedBus.NextAddress();
        boot = last = now;
        lastMessage = identifyUntil = ledUntil = TimeSpan.MinValue;
        Array.Clear(messages); Array.Clear(sent); Array.Clear(received); Array.Clear(hostFrames); Array.Clear(testSends); Array.Clear(tests);
        rdmState = 0;
    }

    /// <summary>A vendor request from the device to the host.</summary>
    internal byte[] In(int itf, byte request, int value)
    {
        if (itf != MonitorItf) throw SimulatedBus.Stall();
        return request switch
        {
            0x01 => Info(),
            0x02 => Status(),
            0x03 => Frame(value & 0xFF, value >> 8),
            0x05 => Health(),
            0x40 => Settings(),
            0x51 => RdmResult(),
            _ => throw SimulatedBus.Stall(),
        };
    }

    /// <summary>A vendor request from the host to the device, with its data.</summary>
    internal void Out(int itf, byte request, int value, byte[] data)
    {
        TimeSpan now = SimulatedBus.Now;
        if (itf == ResetItf && request == 0x01)
        {
            EnterBootLoader();
            return;
        }

        if (itf != MonitorItf) throw SimulatedBus.Stall();
        switch (request)
        {
            case 0x10 when value <= 600:
                identifyUntil = now + TimeSpan.FromSeconds(value);
                break;
            case 0x11 when value == 0:
                ledUntil = TimeSpan.MinValue;
                break;
            case 0x11 when value <= 600 && data.Length >= 3:
                (led, ledUntil) = ((data[0], data[1], data[2]), now + TimeSpan.FromSeconds(value));
                break;
            case 0x41:
                SetSettings(data, now);
                break;
            case 0x50 when (value & 0xFF) < Ports && settings[(0x06, 0)] != 0 && data.Length is >= 2 and <= 257 && data[0] == 0xCC:
                bool discovery = (value & 0x100) != 0;
                (rdmOutcome, rdmData) = lines[value & 0xFF].Transact(discovery, data);
                // Bytes 5..8 are the device part of the destination UID: all ones for a (manufacturer) broadcast.
                rdmKind = (byte)(discovery ? 2 : data.Length >= 9 && data.AsSpan(5, 4).IndexOfAnyExcept((byte)0xFF) < 0 ? 1 : 0);
                (rdmState, rdmDone) = (1, now + TimeSpan.FromMilliseconds(5));
                break;
            case 0x60 when value < Ports && data.Length == 0:
                tests[value] = null;
                break;
            case 0x60 when value < Ports && data.Length <= 513 && data[0] == 0 && !IsInput(value) && !ProgramSending(now - boot):
                (tests[value], testAt[value]) = (data, now);
                testSends[value]++;
                break;
            default:
                throw SimulatedBus.Stall();
        }
    }

    byte[] Info()
    {
        var version = FirmwareVersion.Split('.').Select(s => int.TryParse(s, out int n) ? n : 0).Concat([0, 0]).ToArray();
        var r = new List<byte>(new byte[10]);
        r[0] = 10;
        r[1] = 10;
        r[2] = Ports;
        r[3] = (byte)Hosts;
        (r[4], r[5]) = ((byte)version[1], (byte)version[0]);
        r[6] = (byte)(Board == "pico2" ? 2 : 1);
        r[8] = 0x3F; // Identify, Settings, Rdm, LedTest, TestSend, Health
        foreach (var text in new[] { FirmwareVersion, Board, "JalneTec USB DMX Interface (USB)", Serial })
        {
            r.Add((byte)text.Length);
            r.AddRange(Encoding.ASCII.GetBytes(text));
        }

        return [.. r];
    }

    byte[] Status()
    {
        const int Header = 12, HostSize = 20, PortSize = 40;
        TimeSpan now = SimulatedBus.Now, uptime = now - boot;
        bool program = ProgramSending(uptime);
        var r = new byte[Header + Hosts * HostSize + Ports * PortSize];
        (r[0], r[1], r[2], r[3], r[4]) = (Header, HostSize, PortSize, (byte)Hosts, Ports);
        r[5] = (byte)((now < identifyUntil ? 4 : 0) | 16);
        U32(r, 8, (uint)uptime.TotalMilliseconds);
        for (int h = 0; h < Hosts; h++)
        {
            var o = Header + h * HostSize;
            r[o] = (byte)(program ? 1 | 8 : 0);
            r[o + 1] = (byte)(Split ? 1 << h : 3);
            r[o + 2] = (byte)settings[(0x04, 0)];
            r[o + 3] = (byte)Math.Min(settings[(0x09, 0)], 255);
            r[o + 4] = (byte)Math.Min(settings[(0x0A, 0)], 255);
            U32(r, o + 8, (uint)messages[h]);
            U32(r, o + 16, lastMessage < boot ? Never : (uint)(now - lastMessage).TotalMilliseconds);
        }

        for (int p = 0; p < Ports; p++)
        {
            var o = Header + Hosts * HostSize + p * PortSize;
            bool input = IsInput(p);
            byte[]? output = Output(p);
            r[o] = (byte)(input ? 2 : 1);
            r[o + 1] = (byte)settings[(PortDirection, (byte)p)];
            r[o + 2] = (byte)(Split ? p : 0);
            r[o + 3] = (byte)((!input && output is not null ? 1 : 0) | (input ? 2 : 0) | (settings[(0x06, 0)] != 0 ? 4 : 0) | (tests[p] is not null ? 8 : 0));
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(o + 4), (ushort)(input ? 0 : output?.Length ?? 0));
            U32(r, o + 8, (uint)hostFrames[p] + testSends[p]);
            U32(r, o + 12, (uint)sent[p]);
            U32(r, o + 16, (uint)received[p]);
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(o + 28), (ushort)(input ? 513 : 0));
            U32(r, o + 32, input ? (uint)(uptime.TotalMilliseconds % 25) : Never);
            U32(r, o + 36, (uint)hostFrames[p]);
        }

        return r;
    }

    byte[] Frame(int port, int kind)
    {
        if (port >= Ports || kind > 1) throw SimulatedBus.Stall();
        TimeSpan uptime = SimulatedBus.Now - boot;
        bool input = IsInput(port);
        byte[]? data = kind == 0 ? (input ? null : Output(port)) : input ? [0, .. Levels(p => (uptime.TotalSeconds * 64 + p * 8) % 256)] : null;
        var r = new byte[16 + (data?.Length ?? 0)];
        (r[0], r[1], r[2]) = (16, (byte)kind, (byte)port);
        r[3] = (byte)((data is null ? 0 : 1) | (!input && Output(port) is not null ? 2 : 0) | (input ? 4 : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(4), (ushort)(data?.Length ?? 0));
        U32(r, 8, (uint)(kind == 0 ? sent[port] : received[port]));
        U32(r, 12, data is null ? Never : (uint)(uptime.TotalMilliseconds % 25));
        data?.CopyTo(r, 16);
        return r;
    }

    static byte[] Health()
    {
        var text = Encoding.UTF8.GetBytes("The flash has no partition table, so the settings are kept in memory only.");
        return [3, 4, 1, 1, 0, 1, (byte)text.Length, .. text]; // one Warning, code 1 (no partition table)
    }

    byte[] Settings()
    {
        var r = new List<byte> { 1 };
        foreach (var ((key, index), value) in settings.OrderBy(s => s.Key))
        {
            int width = Width(key);
            r.AddRange([key, index, (byte)width, (byte)value]);
            if (width == 2) r.Add((byte)(value >> 8));
        }

        return [.. r];
    }

    void SetSettings(byte[] data, TimeSpan now)
    {
        var changes = new List<((byte, byte) Key, int Value)>();
        for (int o = 0; o < data.Length; o += 3 + data[o + 2])
        {
            if (o + 3 > data.Length || o + 3 + data[o + 2] > data.Length) throw SimulatedBus.Stall();
            byte key = data[o], index = data[o + 1];
            int length = data[o + 2], value = length == 2 ? data[o + 3] | data[o + 4] << 8 : length == 1 ? data[o + 3] : -1;
            bool valid = key == PortDirection
                ? index < Ports && (value is 0 or 2 || value == 1 && (index == 0 || Split))
                : Globals.Any(g => g.Key == key && index == 0 && length == Width(key) && value >= g.Min && value <= g.Max);
            if (!valid || length != Width(key)) throw SimulatedBus.Stall();
            changes.Add(((key, index), value));
        }

        int layout = settings[(SerialPortPerDmxPort, 0)];
        foreach (var (key, value) in changes) settings[key] = value;
        if (settings[(SerialPortPerDmxPort, 0)] != layout)
        {
            // The interface restarts in its new layout; a port B set to Input cannot stay so on one host.
            if (!Split && settings[(PortDirection, 1)] == 1) settings[(PortDirection, 1)] = 0;
            returnAt = now + RestartTime;
        }
    }

    byte[] RdmResult()
    {
        byte[] data = rdmState == 2 ? rdmData : [];
        byte[] r = [6, rdmState, rdmState == 2 ? rdmOutcome : (byte)0, rdmKind, (byte)data.Length, (byte)(data.Length >> 8), .. data];
        if (rdmState == 2) rdmState = 0;
        return r;
    }

    /// <summary>Restarts into the boot loader: off the bus, and its boot drive appears.</summary>
    internal void EnterBootLoader()
    {
        InBootLoader = true;
        var (name, model) = Board == "pico2" ? ("RP2350", "Raspberry Pi RP2350") : ("RPI-RP2", "Raspberry Pi RP2");
        try
        {
            drive = Path.Combine(SimulatedBus.Options.BootRoot, name);
            // The boot drive here is just a folder created under BootRoot with one text file in
            // it, whereas an RP2 boot loader shows its drive as a USB mass-storage device that the
            // operating system mounts, and that drive goes away on its own when the chip restarts.
            Directory.CreateDirectory(drive);
            File.WriteAllText(Path.Combine(drive, "INFO_UF2.TXT"), $"UF2 Bootloader v1.0\nModel: {model}\nBoard-ID: {name}\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"simulated interface {Number}: cannot make its boot drive: {e.Message}");
            drive = null;
        }

        driveFileLength = -1;
    }

    /// <summary>Takes a UF2 file copied onto the boot drive once it has stopped growing, and starts it.</summary>
    internal void WatchDrive()
    {
        if (!InBootLoader || drive is null || !Directory.Exists(drive)) return;
        var file = Directory.EnumerateFiles(drive).FirstOrDefault(f => f.EndsWith(".uf2", StringComparison.OrdinalIgnoreCase));
        if (file is null) return;
        // A UF2 boot loader writes each 512-byte block into flash as the host writes it. This stub
        // instead waits until the file's length is the same on two polls in a row, about 200 ms
        // apart. It then reads the whole file at once and checks only the three magic words of
        // every block.
        byte[] image = File.ReadAllBytes(file);
        bool stable = image.Length == driveFileLength;
        driveFileLength = image.Length;
        if (!stable || !IsUf2(image)) return;
        // The first block's payload starts with "JALNETEC-FW version=<v> board=<b>".
        string tag = Encoding.ASCII.GetString(image, 32, 476).Split('\n')[0];
        if (tag.StartsWith("JALNETEC-FW ", StringComparison.Ordinal) &&
            tag.Split(' ').FirstOrDefault(t => t.StartsWith("version=", StringComparison.Ordinal)) is { } version)
            FirmwareVersion = version["version=".Length..];
        RemoveDrive();
        InBootLoader = false;
    }

    internal void RemoveDrive()
    {
        try
        {
            if (drive is not null && Directory.Exists(drive)) Directory.Delete(drive, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        drive = null;
    }

    static bool IsUf2(byte[] image)
    {
        for (int o = 0; o < image.Length; o += 512)
            if (U32(image, o) != 0x0A324655 || U32(image, o + 4) != 0x9E5D5157 || U32(image, o + 508) != 0x0AB16F30) return false;
        return image.Length > 0 && image.Length % 512 == 0;
    }

    /// <summary>Whether the program sends at this uptime: it sends first, then is quiet, in a cycle.</summary>
    bool ProgramSending(TimeSpan uptime)
    {
        var (on, off) = (SimulatedBus.Options.ProgramOnSeconds, SimulatedBus.Options.ProgramOffSeconds);
        return on > 0 && (off <= 0 || uptime.TotalSeconds % (on + off) < on);
    }

    /// <summary>What the port puts out: a held test, else the program's last frame (a slow fade), else nothing.</summary>
    byte[]? Output(int port)
    {
        if (tests[port] is { } test) return test;
        var (on, off) = (SimulatedBus.Options.ProgramOnSeconds, SimulatedBus.Options.ProgramOffSeconds);
        if (on <= 0) return null;
        double t = (SimulatedBus.Now - boot).TotalSeconds, phase = off <= 0 ? 0 : t % (on + off);
        t -= Math.Max(0, phase - on);
        return [0, .. Levels(p => 127.5 + 127.5 * Math.Sin(t * 0.5 + port + p * 0.05))];
    }

    static byte[] Levels(Func<int, double> level) => [.. Enumerable.Range(0, 512).Select(p => (byte)level(p))];

    bool IsInput(int port) => settings[(PortDirection, (byte)port)] == 1;

    double Rate(byte key) => settings[(key, 0)] is 0 ? Fastest : settings[(key, 0)];

    static int Width(byte key) => key == PortDirection || Globals.First(g => g.Key == key).Max <= 255 ? 1 : 2;

    static uint U32(byte[] b, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(offset));

    static void U32(byte[] b, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(offset), value);
}
