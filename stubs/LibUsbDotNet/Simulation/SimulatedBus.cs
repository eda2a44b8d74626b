// Stand-in for the USB bus the LibUsbDotNet stand-in lists: simulated JalneTec USB DMX interfaces.
//
// Settings, read from the environment when the first UsbContext is created:
//   JALNETEC_USB_SIM_INTERFACES    how many interfaces are plugged in (default 1); the first is a "pico2", the second
//                                  a "pico" split into two hosts (one serial port per DMX port).
//   JALNETEC_USB_SIM_NO_ACCESS     the number (1, 2, ...) of an interface that cannot be opened for lack of permission.
//   JALNETEC_USB_SIM_IN_BOOTLOADER the number of an interface that starts in its boot loader: its boot drive is there
//                                  and it is not on the bus until a UF2 file is copied onto the drive.
//   JALNETEC_USB_SIM_BOOT_ROOT     the folder boot drives appear in (default /media/$USER, where BootDrives looks); the
//                                  drive is a folder RP2350 (board pico2) or RPI-RP2 (board pico) holding INFO_UF2.TXT.
//   JALNETEC_USB_SIM_UNPLUG        a file whose presence unplugs the interfaces (default $TMPDIR/jalnetec-usb-sim/unplug):
//                                  `touch` it to unplug them all, write interface numbers in it ("2") to unplug only
//                                  those, delete it to plug them back in.
//   JALNETEC_USB_SIM_PROGRAM       "on/off" seconds of the host program's cycle (default 20/20): it sends DMX over the
//                                  serial port for "on" seconds, then is quiet for "off" seconds; "0/1" never sends.
// Tests use SimulatedBus.Reset(options), Unplug(number) and Replug(number).
using System.Diagnostics;
using System.Globalization;
using LibUsbDotNet.LibUsb;

namespace LibUsbDotNet.Simulation;

/// <summary>The settings of the simulated bus; see the top of this file.</summary>
public sealed record SimulationOptions
{
    public int Interfaces { get; init; } = 1;
    public int NoAccess { get; init; }
    public int InBootLoader { get; init; }
    public string BootRoot { get; init; } = Path.Combine("/media", Environment.UserName);
    public string UnplugFile { get; init; } = Path.Combine(Path.GetTempPath(), "jalnetec-usb-sim", "unplug");
    public double ProgramOnSeconds { get; init; } = 20;
    public double ProgramOffSeconds { get; init; } = 20;

    public static SimulationOptions FromEnvironment()
    {
        static string? Get(string name) => Environment.GetEnvironmentVariable("JALNETEC_USB_SIM_" + name) is { Length: > 0 } v ? v : null;
        var options = new SimulationOptions();
        string[] program = (Get("PROGRAM") ?? "20/20").Split('/');
        return options with
        {
            Interfaces = int.TryParse(Get("INTERFACES"), out int n) ? n : 1,
            NoAccess = int.TryParse(Get("NO_ACCESS"), out n) ? n : 0,
            InBootLoader = int.TryParse(Get("IN_BOOTLOADER"), out n) ? n : 0,
            BootRoot = Get("BOOT_ROOT") ?? options.BootRoot,
            UnplugFile = Get("UNPLUG") ?? options.UnplugFile,
            ProgramOnSeconds = double.Parse(program[0], CultureInfo.InvariantCulture),
            ProgramOffSeconds = program.Length > 1 ? double.Parse(program[1], CultureInfo.InvariantCulture) : 0,
        };
    }
}

/// <summary>The simulated bus and the interfaces plugged into it.</summary>
public static class SimulatedBus
{
    internal static readonly object Gate = new();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static List<SimulatedInterface> interfaces = [];
    static SimulationOptions? options;
    static Timer? timer;
    static byte lastAddress = 1;

    internal static TimeSpan Now => Clock.Elapsed;

    public static SimulationOptions Options => options ?? throw new InvalidOperationException("the simulated bus has not started");

    /// <summary>The interfaces, whether on the bus or not.</summary>
    public static IReadOnlyList<SimulatedInterface> Interfaces
    {
        get { lock (Gate) return [.. interfaces]; }
    }

    /// <summary>Starts the bus from the environment, unless it runs already.</summary>
    internal static void Start()
    {
        lock (Gate)
            if (options is null) Reset(SimulationOptions.FromEnvironment());
    }

    /// <summary>Unplugs every interface and plugs in new ones, as <paramref name="settings"/> says.</summary>
    public static void Reset(SimulationOptions settings)
    {
        lock (Gate)
        {
            foreach (var old in interfaces)
            {
                old.Unplugged = true;
                old.Update(Now);
                old.RemoveDrive();
            }

            options = settings;
            lastAddress = 1;
            interfaces = [.. Enumerable.Range(1, settings.Interfaces).Select(n => new SimulatedInterface(n))];
            if (settings.InBootLoader >= 1 && settings.InBootLoader <= interfaces.Count)
                interfaces[settings.InBootLoader - 1].EnterBootLoader();
            if (timer is null)
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(settings.UnplugFile)!); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                AppDomain.CurrentDomain.ProcessExit += (_, _) => { lock (Gate) interfaces.ForEach(i => i.RemoveDrive()); };
                timer = new Timer(_ => Poll(), null, 200, 200);
            }

            Poll();
        }
    }

    /// <summary>Pulls interface <paramref name="number"/> (1, 2, ...) out of the bus.</summary>
    public static void Unplug(int number) => SetUnplugged(number, true);

    /// <summary>Plugs interface <paramref name="number"/> back in; it comes back at a new address.</summary>
    public static void Replug(int number) => SetUnplugged(number, false);

    static void SetUnplugged(int number, bool unplugged)
    {
        lock (Gate)
        {
            interfaces[number - 1].Unplugged = unplugged;
            Update();
        }
    }

    internal static UsbException Stall() => new(Error.Pipe, "pipe error (the device stalled the request)");

    internal static byte NextAddress() => lastAddress = (byte)(lastAddress >= 127 ? 2 : lastAddress + 1);

    internal static IReadOnlyList<IUsbDevice> List()
    {
        lock (Gate)
        {
            Update();
            return [.. interfaces.Where(i => i.Present).Select(i => i.Handle())];
        }
    }

    /// <summary>Brings every interface up to now.</summary>
    internal static void Update()
    {
        foreach (var i in interfaces) i.Update(Now);
    }

    /// <summary>Looks at the unplug file and the boot drives, a few times a second.</summary>
    static void Poll()
    {
        lock (Gate)
        {
            try
            {
                var file = Options.UnplugFile;
                string? unplug = File.Exists(file) ? File.ReadAllText(file) : null;
                var numbers = unplug?.Split((char[])[' ', ',', '\n'], StringSplitOptions.RemoveEmptyEntries);
                foreach (var i in interfaces)
                {
                    i.FileUnplugged = unplug is not null && (numbers!.Length == 0 || numbers.Contains(i.Number.ToString()));
                    i.WatchDrive();
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            Update();
        }
    }
}
