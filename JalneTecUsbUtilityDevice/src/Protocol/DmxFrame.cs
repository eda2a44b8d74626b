namespace JalneTec.UsbUtility.Device.Protocol;

/// <summary>One DMX frame as reported for a port.</summary>
/// <param name="Kind">The kind of frame.</param>
/// <param name="Port">The port the frame belongs to.</param>
/// <param name="Sending">Whether the port is sending.</param>
/// <param name="Receiving">Whether the port is receiving.</param>
/// <param name="Sequence">Frame counter.</param>
/// <param name="Age">How long ago the frame was captured, if known.</param>
/// <param name="Data">The start code followed by the channel levels, as captured.</param>
public sealed record DmxFrame(
    FrameKind Kind,
    int Port,
    bool Sending,
    bool Receiving,
    uint Sequence,
    TimeSpan? Age,
    byte[] Data)
{
    /// <summary>False when the response carried no frame data.</summary>
    public bool HasFrame => Data.Length != 0;

    /// <summary>The start code; zero for a response with no frame.</summary>
    public byte StartCode => Data.Length == 0 ? (byte)0 : Data[0];

    /// <summary>Channel levels, slot 1 first.</summary>
    public ReadOnlySpan<byte> Channels => Data.Length <= 1 ? ReadOnlySpan<byte>.Empty : Data.AsSpan(1);
}
