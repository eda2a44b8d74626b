// Stand-in for Haukcode.Rdm (not served here): UIDs, PIDs, the transport contract and the RDM exceptions, per ANSI E1.20.
using Haukcode.Rdm.Packets.Management;

namespace Haukcode.Rdm;

/// <summary>An RDM unique id: ESTA manufacturer id and device id.</summary>
public readonly record struct UId(ushort ManufacturerId, uint DeviceId)
{
    internal static readonly UId Broadcast = new(0xFFFF, 0xFFFFFFFF);

    internal ulong Value => ((ulong)ManufacturerId << 32) | DeviceId;

    internal static UId FromValue(ulong value) => new((ushort)(value >> 32), (uint)value);

    public override string ToString() => $"{ManufacturerId:X4}:{DeviceId:X8}";
}

/// <summary>The E1.20 parameter ids.</summary>
public enum RdmParameters : ushort
{
    DiscUniqueBranch = 0x0001, DiscMute = 0x0002, DiscUnMute = 0x0003,
    ProxiedDevices = 0x0010, ProxiedDeviceCount = 0x0011, CommsStatus = 0x0015,
    QueuedMessage = 0x0020, StatusMessages = 0x0030, StatusIdDescription = 0x0031, ClearStatusId = 0x0032, SubDeviceStatusReportThreshold = 0x0033,
    SupportedParameters = 0x0050, ParameterDescription = 0x0051,
    DeviceInfo = 0x0060, ProductDetailIdList = 0x0070, DeviceModelDescription = 0x0080, ManufacturerLabel = 0x0081, DeviceLabel = 0x0082,
    FactoryDefaults = 0x0090, LanguageCapabilities = 0x00A0, Language = 0x00B0,
    SoftwareVersionLabel = 0x00C0, BootSoftwareVersionId = 0x00C1, BootSoftwareVersionLabel = 0x00C2,
    DmxPersonality = 0x00E0, DmxPersonalityDescription = 0x00E1, DmxStartAddress = 0x00F0,
    SlotInfo = 0x0120, SlotDescription = 0x0121, DefaultSlotValue = 0x0122,
    SensorDefinition = 0x0200, SensorValue = 0x0201, RecordSensors = 0x0202,
    DeviceHours = 0x0400, LampHours = 0x0401, LampStrikes = 0x0402, LampState = 0x0403, LampOnMode = 0x0404, DevicePowerCycles = 0x0405,
    DisplayInvert = 0x0500, DisplayLevel = 0x0501, PanInvert = 0x0600, TiltInvert = 0x0601, PanTiltSwap = 0x0602, RealTimeClock = 0x0603,
    IdentifyDevice = 0x1000, ResetDevice = 0x1001, PowerState = 0x1010, PerformSelfTest = 0x1020, SelfTestDescription = 0x1021,
    CapturePreset = 0x1030, PresetPlayback = 0x1031,
}

/// <summary>Puts one RDM packet on the line and returns what came back.</summary>
public interface IRdmTransport
{
    /// <param name="discoveryUniqueBranch">The packet is a DISC_UNIQUE_BRANCH: the answer is raw, possibly colliding, bytes.</param>
    Task<RdmTransportResult> SendAsync(ReadOnlyMemory<byte> packet, bool discoveryUniqueBranch, CancellationToken cancellationToken);
}

/// <summary>What a transport got back for one packet.</summary>
public sealed class RdmTransportResult
{
    internal enum Kinds { Reply, NoReply, Sent, Heard, NotSent }

    private RdmTransportResult(Kinds kind, byte[]? data = null, string? reason = null)
    {
        Kind = kind;
        Data = data ?? [];
        Reason = reason ?? "";
    }

    internal Kinds Kind { get; }

    internal byte[] Data { get; }

    internal string Reason { get; }

    /// <summary>A whole reply packet, start code to checksum.</summary>
    public static RdmTransportResult Reply(ReadOnlyMemory<byte> data) => new(Kinds.Reply, data.ToArray());

    /// <summary>Nothing answered.</summary>
    public static RdmTransportResult NoReply { get; } = new(Kinds.NoReply);

    /// <summary>A broadcast went out; nothing answers a broadcast.</summary>
    public static RdmTransportResult Sent { get; } = new(Kinds.Sent);

    /// <summary>The raw bytes heard after a DISC_UNIQUE_BRANCH.</summary>
    public static RdmTransportResult Heard(ReadOnlyMemory<byte> data) => new(Kinds.Heard, data.ToArray());

    /// <summary>The packet could not be put on the line.</summary>
    public static RdmTransportResult NotSent(string reason) => new(Kinds.NotSent, reason: reason);
}

/// <summary>The responder answered with NACK_REASON.</summary>
public sealed class RdmNackException(NackReason reason) : Exception($"NACK: {reason}")
{
    public NackReason Reason { get; } = reason;
}

/// <summary>The transport could not send the request.</summary>
public sealed class RdmNotSentException(string reason) : Exception(reason)
{
    public string Reason { get; } = reason;
}

/// <summary>What came back is not a valid reply to the request.</summary>
public sealed class InvalidPacketException(string message) : Exception(message);
