namespace JalneTec.UsbUtility.Device.Transport;

public interface IMonitorBackend : IDisposable {
    IReadOnlyList<IMonitorCandidate> Enumerate();
}

public interface IMonitorCandidate {
    string Key { get; }

    ushort VendorId { get; }

    ushort ProductId { get; }

    /// <summary>
    /// Each call opens a new transport; the caller owns it and must dispose it.
    /// </summary>
    IMonitorTransport Open();
}

/// <summary>
/// The USB ends of the E1.20 control transfers.
/// </summary>
public interface IMonitorTransport : IDisposable {
    /// <summary>Control transfer; returns the number of bytes the device delivered.</summary>
    int ControlIn(byte request, ushort value, Span<byte> buffer);

    void ControlOut(byte request, ushort value, ReadOnlySpan<byte> data);

    /// <summary>Restarts the interface into its boot loader; false if it has no such interface.</summary>
    bool RebootToBootloader();
}
