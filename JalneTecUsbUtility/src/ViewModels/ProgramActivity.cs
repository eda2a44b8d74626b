using JalneTec.UsbUtility.Device.Protocol;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// Whether a program is sending to the device, built from the device status and, for
/// each program the device lists, the messages per second it sends.
/// </summary>
public sealed class ProgramActivity
{
    private readonly DeviceStatus status;

    /// <summary>
    /// Status is kept so that ForPort can ask it which program belongs to a port.
    /// </summary>
    private ProgramActivity(DeviceStatus status, IReadOnlyList<HostActivity> hosts)
    {
        this.status = status;
        Hosts = hosts;
    }

    /// <summary>The same per program information as <see cref="DeviceStatus.Hosts"/>, in the same order.</summary>
    public IReadOnlyList<HostActivity> Hosts { get; }

    /// <summary>Whether any program is sending.</summary>
    public bool AnyActive => Hosts.Any(static h => h.Active);

    /// <summary>
    /// Combines the device status and the per program messages per second. A program with
    /// no entry in the messages per second gets no rate.
    /// </summary>
    public static ProgramActivity From(DeviceStatus status, IReadOnlyList<double?> messagesPerSecond) =>
        new(status, status.Hosts.Select((host, i) =>
        {
            // Messages per second is matched to programs by position. A shorter list leaves the
            // last programs with no rate, and a longer one has its extra entries ignored.
            double? perSecond = i < messagesPerSecond.Count ? messagesPerSecond[i] : null;
            // Old firmware does not send "Active" at all, so fall back to the messages per
            // second: a program that is sending is one that is talking to the device. An open
            // port counts even then, since it can be sending while the count is still zero.
            var active = host.Active ?? (host.SerialPortOpen || perSecond > 0);

            // The text is built from the raw host and rate, not from the worked-out active flag.
            // So an open port with no rate still reads as "has the serial port open".
            return new HostActivity(active, perSecond, Describe(host, perSecond));
        }).ToList());

    /// <summary>
    /// Program that is sending DMX to the given port, or <c>null</c> when no program is
    /// listed at all (an older device). With one program, that program is used for every port.
    /// </summary>
    public HostActivity? ForPort(int port) =>
        Hosts.Count is 0 ? null : Hosts[Math.Min(status.HostIndexFor(port), Hosts.Count - 1)];

    /// <summary>
    /// Whether a program is sending DMX to the given port. False when no programs are listed.
    /// </summary>
    public bool ActiveForPort(int port) => ForPort(port)?.Active ?? false;

    private static string Describe(HostStatus host, double? messagesPerSecond)
    {
        // Zero and null both give no rate text, so an idle rate never shows as "(0 messages/s)". A
        // rate of 12.6 shows as "(13 messages/s)".
        var rate = messagesPerSecond is > 0 ? $" ({messagesPerSecond:0} messages/s)" : "";

        if (host.SerialPortOpen)
            return $"A program has the serial port open{rate}";

        // With no "Active" from the device, a known rate of zero reads as not sending. An unknown
        // rate gives an empty text.
        return host.Active switch
        {
            true => $"A program is sending{rate}",
            false => "No program is using it",
            null when messagesPerSecond is > 0 => $"A program is sending{rate}",
            null when messagesPerSecond is not null => "No program is sending",
            _ => "",
        };
    }

    /// <summary>
    /// Nothing known yet about the programs, for example before the first report after connecting.
    /// </summary>
    public static ProgramActivity None { get; } = new(new DeviceStatus(false, TimeSpan.Zero, [], [], false), []);
}
