namespace JalneTec.UsbUtility.Device;

using System.Collections.Generic;
using System.Diagnostics;

using JalneTec.UsbUtility.Device.Protocol;
using JalneTec.UsbUtility.Device.Transport;

/// <summary>A USB utility device, and the requests sent to it over its monitor interface.</summary>
/// <remarks>
///   One transfer at a time: the control endpoint takes them one at a time. A transfer that finds the
///   device gone marks this instance disconnected for good.
/// </remarks>
public sealed class MonitorDevice : IDisposable
{
    /// <summary>How long <see cref="TransactRdmAsync"/> waits for a result, unless it is told otherwise.</summary>
    public static readonly TimeSpan DefaultRdmTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The start code that identifies an RDM packet.</summary>
    public const byte RdmStartCode = 0xCC;

    /// <summary>How long to wait between reads, waiting for a transaction's result to appear.</summary>
    private static readonly TimeSpan RdmPollInterval = TimeSpan.FromMilliseconds(2);

    /// <summary>
    /// The transport handles every request to the device, and Dispose disposes it under the same
    /// lock as the transfers.
    /// </summary>
    private readonly IMonitorTransport transport;

    private DeviceInfo? info;

    private bool disposed;

    private volatile bool disconnected;

    /// <summary>One RDM transaction at a time per device: a second one's send would land over the first's result.</summary>
    private readonly SemaphoreSlim rdmGate = new(1, 1);

    private readonly Lock gate = new();

    /// <summary>
    /// One buffer serves every read. In copies the answer out under the lock, so a later read
    /// cannot overwrite an answer already returned.
    /// </summary>
    private readonly byte[] buffer = new byte[MonitorRequest.ReplyBufferSize];

    internal MonitorDevice(string key, ushort vendorId, ushort productId, IMonitorTransport transport)
    {
        this.Key = key;
        this.VendorId = vendorId;
        this.ProductId = productId;
        this.transport = transport;
    }

    /// <summary>Raised once, the first time a transfer finds the device gone.</summary>
    public event EventHandler? Disconnected;

    /// <summary>Makes the unit identify itself for the given time, at most 600 seconds.</summary>
    public void Identify(TimeSpan duration)
    {
        // This rounds up, so 1.2 s becomes 2 s. Negative durations give 0 and anything over 600 s
        // gives 600, which keeps the cast to ushort in range.
        ushort seconds = (ushort)Math.Clamp(Math.Ceiling(duration.TotalSeconds), 0, MonitorRequest.IdentifyMaxSeconds);
        this.Out(MonitorRequest.Identify, seconds, []);
    }

    /// <summary>
    ///   Lights the unit's LEDs in one colour for the given time, at most 600 seconds. A duration of
    ///   nothing stops the test.
    /// </summary>
    public void LedTest(TimeSpan duration, byte red, byte green, byte blue)
    {
        ushort seconds = (ushort)Math.Clamp(Math.Ceiling(duration.TotalSeconds), 0, 600);
        // A duration under 0.5 s still rounds up to 1 s, so only zero or negative durations reach
        // the stop.
        if (seconds == 0)
        {
            this.StopLedTest();
            return;
        }

        this.Out(MonitorRequest.LedTest, seconds, [red, green, blue]);
    }

    /// <summary>Stops an LED test.</summary>
    public void StopLedTest() => this.Out(MonitorRequest.LedTest, 0, []);

    /// <summary>What this device is, and what it can do: the firmware's own idea of it.</summary>
    public DeviceInfo GetInfo() => MonitorParser.ParseInfo(this.In(MonitorRequest.GetInfo));

    /// <summary>Reads the answer to <paramref name="request"/> over the control endpoint.</summary>
    private byte[] In(byte request, ushort value = 0) => this.Send(() =>
    {
        int count = this.transport.ControlIn(request, value, this.buffer);
        // The answer is copied, because the shared buffer is reused by the next transfer.
        return this.buffer.AsSpan(0, count).ToArray();
    });

    /// <summary>Sends <paramref name="request"/> with its data over the control endpoint.</summary>
    private void Out(byte request, ushort value, byte[] data) => this.Send(() =>
    {
        this.transport.ControlOut(request, value, data);
        return true;
    });

    /// <summary>The settings that are kept in the device's own memory.</summary>
    public IReadOnlyList<SettingEntry> GetSettings()
        => MonitorParser.ParseSettings(this.In(MonitorRequest.GetSettings));

    /// <summary>The state of the current RDM transaction, and its reply once it has finished.</summary>
    public RdmResult GetRdmResult() => MonitorParser.ParseRdmResult(this.In(MonitorRequest.RdmResult));

    /// <summary>Runs one transfer under the device's lock, and notes when it finds the device gone.</summary>
    private T Send<T>(Func<T> transfer)
    {
        // The event is raised after the lock is released, so a handler that calls back into this
        // device cannot deadlock against the gate.
        bool disconnect = false;
        try
        {
            lock (this.gate)
            {
                // The disconnected check comes before the disposed check, so a device that is both
                // gone and disposed reports that it is gone.
                if (this.disconnected)
                {
                    throw new DeviceDisconnectedException("the device is gone");
                }

                ObjectDisposedException.ThrowIf(this.disposed, this);
                try
                {
                    return transfer();
                }
                catch (DeviceDisconnectedException)
                {
                    (disconnect, this.disconnected) = (!this.disconnected, true);
                    throw;
                }
            }
        }
        finally
        {
            if (disconnect)
            {
                this.Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Asks the device to restart into its bootloader.</summary>
    public bool RebootToBootloader()
    {
        // This takes the gate so it never overlaps a transfer. It bypasses Send, though, so it is
        // not refused after disconnect or dispose.
        lock (this.gate)
        {
            return this.transport.RebootToBootloader();
        }
    }

    public Task<DeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.Run(this.GetStatus, cancellationToken);

    public Task<DmxFrame> GetFrameAsync(int port, FrameKind kind, CancellationToken cancellationToken = default)
        => Task.Run(() => this.GetFrame(port, kind), cancellationToken);

    /// <summary>Sends an RDM packet out of a DMX port.</summary>
    /// <param name="discovery">Whether the packet is a discovery request.</param>
    public void SendRdm(byte[] packet, int port = 0, bool discovery = false)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // The packet must be 2 to 257 bytes and begin with the RDM start code.
        if (packet.Length is < 2 or > MonitorRequest.RdmPacketMax || packet[0] != RdmStartCode)
        {
            throw new ArgumentException($"not an RDM packet (start code 0x{RdmStartCode:X2}, at most {MonitorRequest.RdmPacketMax} bytes)", nameof(packet));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 0xFF);

        // The port goes in the low byte and the discovery flag in bit 8. For example, port 3 with
        // discovery gives 0x103.
        this.Out(MonitorRequest.RdmSend, (ushort)(port | (discovery ? 0x100 : 0)), packet);
    }

    /// <summary>
    ///   Sends an RDM packet and keeps asking for its result until it has finished, or until the
    ///   timeout has passed.
    /// </summary>
    public async Task<RdmResult> TransactRdmAsync(
        byte[] packet,
        bool discovery = false,
        int port = 0,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        TimeSpan limit = timeout ?? DefaultRdmTimeout;

        // The gate is held across the wait, the send and the polling, so no other transaction's
        // send can land in between.
        await this.rdmGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An earlier transaction still under way would have its result read as this one's: wait for it.
            Stopwatch clock = Stopwatch.StartNew();
            // This wait shares the same limit as the later wait but has its own clock. A
            // transaction can therefore take up to twice the timeout in total.
            while ((await Task.Run(this.GetRdmResult, cancellationToken).ConfigureAwait(false)).State == RdmResultState.Pending)
            {
                if (clock.Elapsed > limit)
                {
                    throw new MonitorException("an earlier RDM request is still under way");
                }

                await Task.Delay(RdmPollInterval, cancellationToken).ConfigureAwait(false);
            }

            await Task.Run(() => this.SendRdm(packet, port, discovery), cancellationToken).ConfigureAwait(false);

            // Reading too soon finds the result still pending.
            clock.Restart();
            do
            {
                await Task.Delay(RdmPollInterval, cancellationToken).ConfigureAwait(false);
                RdmResult result = await Task.Run(this.GetRdmResult, cancellationToken).ConfigureAwait(false);
                if (result.State is RdmResultState.Finished)
                {
                    return result;
                }

                // Nothing pending any more means another request's read took the result first.
                if (result.State is RdmResultState.Idle)
                {
                    // Only a read from outside TransactRdmAsync can empty the result, because the
                    // gate keeps other transactions out.
                    throw new MonitorException("the RDM result was read by another request");
                }
            }
            while (clock.Elapsed <= limit);

            throw new MonitorException($"no RDM result within {limit.TotalSeconds:0.#} s");
        }
        finally
        {
            this.rdmGate.Release();
        }
    }

    public Task<IReadOnlyList<HealthProblem>> GetHealthAsync(
        CancellationToken cancellationToken = default)
        => Task.Run(this.GetHealth, cancellationToken);

    public Task<IReadOnlyList<SettingEntry>> GetSettingsAsync(CancellationToken cancellationToken = default)
        => Task.Run(this.GetSettings, cancellationToken);

    public Task SetSettingsAsync(IEnumerable<SettingEntry> entries, CancellationToken cancellationToken = default)
        => Task.Run(() => this.SetSettings(entries), cancellationToken);

    /// <summary>Sends <paramref name="levels"/> out of <paramref name="port"/> as a test, after a zero start code.</summary>
    public void TestSend(int port, ReadOnlySpan<byte> levels)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 0xFF);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(levels.Length, TestPatterns.Channels);
        // The levels are prefixed with a zero start code, so up to 513 bytes are sent.
        this.Out(MonitorRequest.TestSend, (ushort)port, [0, .. levels]);
    }

    /// <summary>Puts the port back to what it does normally.</summary>
    public void StopTestSend(int port)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 0xFF);
        // Sending no data tells the device to end the test on that port.
        this.Out(MonitorRequest.TestSend, (ushort)port, []);
    }

    /// <inheritdoc cref="TestSend(int, ReadOnlySpan{byte})"/>
    public Task TestSendAsync(int port, byte[] levels, CancellationToken cancellationToken = default)
        => Task.Run(() => this.TestSend(port, levels), cancellationToken);

    /// <inheritdoc cref="StopTestSend(int)"/>
    public Task StopTestSendAsync(int port, CancellationToken cancellationToken = default)
        => Task.Run(() => this.StopTestSend(port), cancellationToken);

    public Task IdentifyAsync(TimeSpan duration, CancellationToken cancellationToken = default)
        => Task.Run(() => this.Identify(duration), cancellationToken);

    /// <inheritdoc cref="LedTest(TimeSpan,byte,byte,byte)"/>
    public Task LedTestAsync(TimeSpan duration, byte red, byte green, byte blue, CancellationToken cancellationToken = default)
        => Task.Run(() => this.LedTest(duration, red, green, blue), cancellationToken);

    /// <summary>Reads the last DMX frame of the given kind on <paramref name="port"/>.</summary>
    /// <exception cref="DeviceDisconnectedException">The device has gone.</exception>
    /// <exception cref="MonitorException">Anything else that goes wrong talking to it.</exception>
    public DmxFrame GetFrame(int port, FrameKind kind)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 0xFF);
        // The frame kind goes in the high byte and the port in the low byte.
        return MonitorParser.ParseFrame(this.In(MonitorRequest.GetFrame, (ushort)(port | ((byte)kind << 8))));
    }

    /// <summary>
    /// This needs Info, so it throws until ReadInfo has run.
    /// </summary>
    public DeviceStatus GetStatus() => MonitorParser.ParseStatus(this.In(MonitorRequest.GetStatus), this.Info.ProtocolVersion);

    /// <summary>
    /// Firmware without the Health capability is never asked, and an empty list is returned
    /// instead.
    /// </summary>
    public IReadOnlyList<HealthProblem> GetHealth()
        => !this.Info.Capabilities.HasFlag(MonitorCapabilities.Health)
            ? Array.Empty<HealthProblem>()
            : MonitorParser.ParseHealth(this.In(MonitorRequest.GetHealth));

    /// <summary>Sends <paramref name="entries"/> to the device to be kept.</summary>
    /// <remarks>One request can carry at most 256 bytes.</remarks>
    public void SetSettings(IEnumerable<SettingEntry> entries)
    {
        byte[] data = MonitorParser.EncodeEntries(entries);
        // An empty request is refused here rather than sent to the device.
        if (data.Length == 0)
        {
            throw new ArgumentException("no settings to change", nameof(entries));
        }

        if (data.Length > MonitorRequest.SetSettingsMax)
        {
            throw new ArgumentException(
                $"a settings request of {data.Length} bytes is longer than the device takes ({MonitorRequest.SetSettingsMax})",
                nameof(entries));
        }

        // This writes to the device's stored settings, which is why the 256-byte limit is checked
        // first.
        this.Out(MonitorRequest.SetSettings, 0, data);
    }

    public void Dispose()
    {
        lock (this.gate)
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            // The transport is disposed under the gate, so it cannot be disposed while a transfer
            // is using it.
            this.transport.Dispose();
        }
    }

    /// <summary>Read once, when this is opened: what this device can do does not change while it is plugged in.</summary>
    public DeviceInfo Info => this.info ?? throw new InvalidOperationException("the device has not been read yet");

    public ushort VendorId { get; }

    public ushort ProductId { get; }

    /// <summary>
    /// The device reads as not connected once either flag is set. Neither flag is ever cleared.
    /// </summary>
    public bool IsConnected => !this.disconnected && !this.disposed;

    public string Key { get; }

    /// <summary>The display name and serial number, or the key before the device has been read.</summary>
    public override string ToString() => this.info is { } info ? $"{info.DisplayName} {info.SerialNumber}" : this.Key;

    /// <summary>Whoever opened the device asks it about itself first: until then there is nothing more to say.</summary>
    internal void ReadInfo() => this.info = this.GetInfo();
}
