using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.Protocol;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// One port: the setting chosen, and what the board reports.
/// </summary>
[Bindable]
public sealed partial class PortViewModel : ObservableObject
{
    /// <summary>
    /// Shown for values the board has not reported yet or that do not apply to this port.
    /// </summary>
    private const string NotAvailable = "–";
    private const string ExactHint =
        "DMX frames the program on the computer sent this port, unchanged ones too. " +
        "Frames sent keeps counting after the program stops, because the board repeats the last frame.";
    /// <summary>
    /// Used when the board only reports the generation counter and not the frames from the
    /// computer.
    /// </summary>
    private const string GenerationHint =
        "New frames written to this port, mostly by the program on the computer " +
        "(with this firmware a test send, port reset or output-loss action counts too). " +
        "Frames sent keeps counting after the program stops, because the board repeats the last frame.";

    private readonly CounterRate sentRate = new();
    private readonly CounterRate fromComputerRate = new();
    private readonly CounterRate receivedRate = new();
    private readonly CounterRate otherRate = new();

    public PortViewModel(int index, bool canReceive)
    {
        Index = index;
        CanReceive = canReceive;
        Name = $"Port {PortLetter(index)}";
    }

    public int Index { get; }

    /// <summary>Name shown for the port, "Port " and its letter.</summary>
    public string Name { get; }

    /// <summary>Whether the port can receive; the others are output only.</summary>
    public bool CanReceive { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial string ModeText { get; set; } = NotAvailable;

    [ObservableProperty]
    public partial string ActivityText { get; set; } = NotAvailable;

    [ObservableProperty]
    public partial bool IsActive { get; set; }

    [ObservableProperty]
    public partial string SentText { get; set; } = NotAvailable;

    /// <summary>Frames the program on the computer sent this port.</summary>
    [ObservableProperty]
    public partial string FromComputerText { get; set; } = NotAvailable;

    [ObservableProperty]
    public partial string FromComputerHint { get; set; } = ExactHint;

    [ObservableProperty]
    public partial string ReceivedText { get; set; } = NotAvailable;

    [ObservableProperty]
    public partial string OtherText { get; set; } = NotAvailable;

    [ObservableProperty]
    public partial bool HasOther { get; set; }

    /// <summary>Frames lost because the USB path could not keep up, input only.</summary>
    [ObservableProperty]
    public partial string OverrunsText { get; set; } = NotAvailable;

    /// <summary>Age of the last complete DMX frame, input only.</summary>
    [ObservableProperty]
    public partial string LastReceivedText { get; set; } = NotAvailable;

    /// <summary>The program using the serial port, when the device reports one per port.</summary>
    [ObservableProperty]
    public partial string ProgramText { get; set; } = "";

    /// <summary>Whether the device gives each port its own serial port.</summary>
    [ObservableProperty]
    public partial bool HasOwnSerialPort { get; set; }

    [ObservableProperty]
    public partial string SerialPortName { get; set; } = NotAvailable;

    /// <summary>Updates the per port serial port and the program using it.</summary>
    public void ApplyProgram(string? serialPortName, string? text)
    {
        // A non-null text, even an empty one, means the device reports a serial port per port.
        HasOwnSerialPort = text is not null;
        // With no name from the device, the same dash as the other unknown values is shown.
        SerialPortName = serialPortName ?? NotAvailable;
        ProgramText = text ?? "";
    }

    /// <summary>Port 0 is "A", port 1 is "B", and so on.</summary>
    public static string PortLetter(int index) => ((char)('A' + index)).ToString();

    /// <summary>Updates the texts from a status report.</summary>
    public void Apply(PortStatus status, TimeSpan uptime)
    {
        ModeText = $"{ModeName(status.Mode)} (setting: {DirectionName(status.Direction)})";
        // Order matters here: a test is shown before sending or receiving, and both flags together
        // come before either one alone.
        ActivityText = status switch
        {
            { Testing: true } => "Sending a test",
            { Sending: true, Receiving: true } => "Sending and receiving",
            { Sending: true } => "Sending",
            { Receiving: true } => "Receiving",
            _ => "Quiet",
        };

        // A test send alone does not mark the port active.
        IsActive = status.Sending || status.Receiving;

        // Each counter has its own CounterRate, fed the board uptime. The rate is then measured on
        // the board's clock, not on when reports arrive.
        SentText = Counter(status.FramesSent, sentRate.Add(status.FramesSent, uptime));

        // A current board counts what the program on the computer sent on its own. An older
        // one only counts new frames written, test sends, port resets and output loss actions
        // included, so that count is shown instead and the hint says what it means.
        var fromComputer = status.HostFrames ?? status.OutputGeneration;

        FromComputerText = Counter(fromComputer, fromComputerRate.Add(fromComputer, uptime));
        FromComputerHint = status.HostFrames is not null ? ExactHint : GenerationHint;

        // On output only ports the receive counters are not fed to their rates at all. The texts
        // are replaced with fixed ones instead.
        if (CanReceive)
        {
            ReceivedText = Counter(status.FramesReceived, receivedRate.Add(status.FramesReceived, uptime));
            OtherText = Counter(status.OtherPackets, otherRate.Add(status.OtherPackets, uptime));
            // The extra row only shows once the board has counted another packet.
            HasOther = status.OtherPackets is not 0;

            OverrunsText = status.Overruns.ToString("N0");
            // The length includes one byte that is not a channel, so a 513 byte frame shows 512
            // channels. Max keeps a length of 0 from showing -1.
            LastReceivedText = status.LastReceivedAge is { } age
                ? $"{DurationText.Ago(age)} ago ({Math.Max(0, status.LastReceivedLength - 1)} channels)"
                : "Never";
        }
        else
        {
            ReceivedText = "No input on this port";
            HasOther = false;
            OverrunsText = NotAvailable;
            LastReceivedText = NotAvailable;
        }
    }

    /// <summary>Total counter, plus how fast it is going right now when that can be worked out.</summary>
    private static string Counter(uint count, double? rate) =>
        rate is { } perSecond ? $"{count:N0}  ({perSecond:0.0}/s)" : $"{count:N0}";

    /// <summary>What the port is doing.</summary>
    private static string ModeName(PortMode mode) => mode switch
    {
        PortMode.Idle => "Idle",
        PortMode.Output => "Output",
        PortMode.Input => "Input",
        _ => $"Unknown ({(byte)mode})",
    };

    /// <summary>What was picked for the port, not what the detection decided.</summary>
    internal static string DirectionName(PortDirection direction) => direction switch
    {
        PortDirection.Auto => "auto",
        PortDirection.Input => "input",
        PortDirection.Output => "output",
        _ => $"unknown ({(byte)direction})",
    };
}
