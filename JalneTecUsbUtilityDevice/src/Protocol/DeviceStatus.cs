#pragma warning disable CA1515


namespace JalneTec.UsbUtility.Device.Protocol;

/// <summary>Device identification plus a snapshot's health summary in one value.</summary>
/// <remarks>
/// Hosts and ports are host-side snapshots (see <see cref="HostStatus"/> and <see cref="PortStatus"/>).
/// All values reflect an instant and are not guaranteed consistent with each other under traffic.
/// </remarks>
/// <param name="Identifying">The device is in identification mode.</param>
/// <param name="Uptime">Time since the device was powered up.</param>
/// <param name="Hosts">One entry per host.</param>
/// <param name="Ports">One entry per port.</param>
/// <param name="HealthProblems">The device reports a health problem.</param>
public sealed record DeviceStatus(
    bool Identifying,
    TimeSpan Uptime,
    IReadOnlyList<HostStatus> Hosts,
    IReadOnlyList<PortStatus> Ports,
    bool HealthProblems = false) {
    /// <summary>The index into <see cref="Hosts"/> of the host driving port <paramref name="port"/>.</summary>
    /// <remarks>
    /// Defensive: 0 when either list is missing the row, covering a mocked or truncated snapshot.
    /// </remarks>
    public int HostIndexFor(int port) => port >= Ports.Count || Ports[port].Host >= Hosts.Count ? 0 : Ports[port].Host;

    /// <summary>The host driving port <paramref name="port"/>, falling back to host 0 (see <see cref="HostIndexFor"/>).</summary>
    public HostStatus HostFor(int port) => Hosts[HostIndexFor(port)];
}

/// <summary>One host's side of the device status: serial settings, activity, and on-change state.</summary>
/// <param name="SerialPortOpen">This host's DMX serial port is currently open.</param>
/// <param name="SendOnChange">This host's send-on-change state.</param>
/// <param name="PortMask">Which ports this host drives (bit per port).</param>
/// <param name="OutputRate">This host's configured output rate.</param>
/// <param name="BreakTime">This host's break time.</param>
/// <param name="MabTime">This host's mark-after-break time.</param>
/// <param name="Messages">DMX messages this host sent.</param>
/// <param name="DroppedFrames">DMX frames from this host that were dropped.</param>
/// <param name="Active">Whether this host was recently active (<see langword="null"/> when unknown).</param>
/// <param name="MessageAge">Time since this host last received a message.</param>
public sealed record HostStatus(
    bool SerialPortOpen,
    bool SendOnChange,
    int PortMask,
    byte OutputRate,
    byte BreakTime,
    byte MabTime,
    uint Messages,
    uint DroppedFrames,
    bool? Active = null,
    TimeSpan? MessageAge = null) {
    /// <summary>True when this host drives port <paramref name="port"/>.</summary>
    public bool Drives(int port) => (PortMask & (1 << port)) is not 0;
}

/// <summary>One port's entry in a snapshot: its mode, activity flags, and counters.</summary>
/// <param name="Host">The index into <see cref="DeviceStatus.Hosts"/> of this port's host.</param>
/// <param name="OtherPackets">Packets of other types passed through this port.</param>
/// <param name="HostFrames">DMX frames this port's host handed it (<see langword="null"/> when not reported).</param>
public sealed record PortStatus(
    PortMode Mode,
    PortDirection Direction,
    int OutputLength,
    uint OutputGeneration,
    uint FramesSent,
    uint FramesReceived,
    uint Overruns,
    int LastReceivedLength,
    bool Sending,
    bool Receiving,
    TimeSpan? LastReceivedAge,
    bool Testing = false,
    bool Rdm = false,
    int Host = 0,
    uint OtherPackets = 0,
    uint? HostFrames = null);
