namespace JalneTec.UsbUtility.Device.Protocol;

/// <summary>
///     Monitor requests and the wire format around them, in little-endian bytes.
/// </summary>
public static class MonitorRequest
{
    /// <summary>Device identification.</summary>
    public const byte GetInfo = 0x01;

    /// <summary>Device flags, host count and one record per host and per port.</summary>
    public const byte GetStatus = 0x02;

    /// <summary>One live DMX frame.</summary>
    public const byte GetFrame = 0x03;

    /// <summary>The device's labels.</summary>
    public const byte GetLabels = 0x04;

    /// <summary>The protocol version from which GET_STATUS carries host records.</summary>
    public const int SplitProtocol = 10;

    /// <summary>Queued problems.</summary>
    public const byte GetHealth = 0x05;

    /// <summary>Starts the identify flash.</summary>
    public const byte Identify = 0x10;

    /// <summary>Lights every LED for a self-test.</summary>
    public const byte LedTest = 0x11;

    /// <summary>Device configuration.</summary>
    public const byte GetSettings = 0x40;

    /// <summary>Puts the given setting entries.</summary>
    public const byte SetSettings = 0x41;

    /// <summary>Starts a RDM transaction.</summary>
    public const byte RdmSend = 0x50;

    /// <summary>Result and data of the last RDM transaction.</summary>
    public const byte RdmResult = 0x51;

    /// <summary>Holds DMX test values on a port.</summary>
    public const byte TestSend = 0x60;

    /// <summary>The largest RDM packet the firmware accepts: a start code plus a 256-slot packet without its checksum.</summary>
    public const int RdmPacketMax = 257;

    /// <summary>USB interface class of the monitor interface within the composite device.</summary>
    public const byte InterfaceClass = 0xFF;

    /// <summary>USB interface subclass of the monitor interface.</summary>
    public const byte InterfaceSubClass = 0x44;

    /// <summary>USB interface protocol of the monitor interface.</summary>
    public const byte InterfaceProtocol = 0x01;

    /// <summary>Enough room for every current reply.</summary>
    public const int ReplyBufferSize = 1024;

    /// <summary>The most value bytes one SET_SETTINGS request is assumed to carry.</summary>
    public const int SetSettingsMax = 256;

    /// <summary>The largest identify time the firmware accepts.</summary>
    public const ushort IdentifyMaxSeconds = 600;

    /// <summary>The age value that stands for "never".</summary>
    internal const uint Never = 0xFFFFFFFF;

    /// <summary>Re-sent while a DMX output test is held.</summary>
    public static readonly TimeSpan TestSendKeepalive = TimeSpan.FromSeconds(2);
}
