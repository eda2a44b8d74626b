using System.Buffers.Binary;
using System.Text;

namespace JalneTec.UsbUtility.Device.Protocol;

using static MonitorRequest;

/// <summary>
///     Parses the monitor reply payloads into domain objects.
///     Every parser takes the loan it was given and copies out what it keeps, because the transport reuses the buffer on
///     the next transfer.
/// </summary>
public static class MonitorParser
{
    const int InfoHeaderMin = 10;
    const int StatusHeaderMin = 19;
    const int StatusHeaderHostActive = 24;
    const int PortRecordMin = 28;
    const int StatusV10HeaderMin = 12;
    const int HostRecordMin = 20;
    const int PortRecordV10Min = 36;
    const int FrameHeaderMin = 16;
    const int SettingsHeaderMin = 1;
    const int RdmResultHeaderMin = 6;
    const int HealthHeaderMin = 3;
    const int HealthEntryMin = 4;

    const byte PortSending = 1;
    const byte PortReceiving = 2;
    const byte PortRdm = 4;
    const byte PortTesting = 8;

    /// <summary>Parses a GET_INFO reply.</summary>
    /// <exception cref="MonitorFormatException">The reply is too short or its header has the wrong length.</exception>
    public static DeviceInfo ParseInfo(ReadOnlySpan<byte> reply)
    {
        // Every reply starts with its own header length in byte 0, so the data after the header is
        // found from that byte and not from a fixed size. A device can send a longer header
        // without breaking this parser.
        var header = Header(reply, InfoHeaderMin, "GET_INFO");
        var strings = new string[4];
        var offset = header;
        for (var index = 0; index < strings.Length; index++)
        {
            if (offset >= reply.Length)
            {
                strings[index] = "";
                continue;
            }

            // The string length is capped at what is left of the reply. A truncated last string
            // gives a shorter string and no exception.
            var length = Math.Min(reply[offset], reply.Length - offset - 1);
            strings[index] = Encoding.ASCII.GetString(reply.Slice(offset + 1, length));
            // The offset moves by the declared length, not the capped one. After a truncation it
            // passes the end, and the strings after it come out empty.
            offset += 1 + reply[offset];
        }

        // Bytes 1 to 9 are read without their own checks; the InfoHeaderMin of 10 that Header
        // enforces keeps them inside the reply.
        return new DeviceInfo(
            reply[1],
            reply[2],
            BinaryPrimitives.ReadUInt16LittleEndian(reply[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(reply[6..]),
            (MonitorCapabilities)BinaryPrimitives.ReadUInt16LittleEndian(reply[8..]),
            strings[0],
            strings[1],
            strings[2],
            strings[3],
            reply[1] < SplitProtocol ? 1 : Math.Max(reply[3], (byte)1)
        );
    }

    /// <summary>Parses a GET_STATUS reply, reading the layout the device's protocol version says it has.</summary>
    public static DeviceStatus ParseStatus(ReadOnlySpan<byte> reply, int protocolVersion) =>
        protocolVersion < SplitProtocol ? ParseStatusV9(reply) : ParseStatusV10(reply);

    /// <summary>Parses a GET_STATUS reply that has at least one host record, that is every v10-and-later device.</summary>
    /// <exception cref="MonitorFormatException">The reply is too short or one of the record sizes is unusable.</exception>
    public static DeviceStatus ParseStatusV10(ReadOnlySpan<byte> reply)
    {
        var header = Header(reply, StatusV10HeaderMin, "GET_STATUS");
        var hostSize = reply[1];
        var portSize = reply[2];
        var hostCount = reply[3];
        var portCount = reply[4];
        // A v10 reply needs at least one host record. Port records are only checked for size when
        // there are ports, so a reply with no ports may give any port size.
        if (hostCount < 1 || hostSize < HostRecordMin || (portCount > 0 && portSize < PortRecordV10Min))
        {
            throw new MonitorFormatException(
                $"GET_STATUS with {hostCount} host records of {hostSize} bytes and port records of {portSize} bytes");
        }

        // The counts are single bytes, so the largest total is 255 + 255*255 + 255*255 = 130305.
        // That fits in int and cannot overflow.
        if (header + hostCount * hostSize + portCount * portSize > reply.Length)
        {
            throw new MonitorFormatException(
                $"GET_STATUS of {reply.Length} bytes is too short for {hostCount} hosts and {portCount} ports");
        }

        var deviceFlags = reply[5];
        var hostStatuses = new HostStatus[hostCount];
        for (var index = 0; index < hostCount; index++)
        {
            // Records are laid out by the declared size, not the minimum, so a larger record from
            // newer firmware is stepped over whole. Only the first HostRecordMin bytes are read.
            var record = reply.Slice(header + index * hostSize, hostSize);
            hostStatuses[index] = new HostStatus(
                (record[0] & 1) != 0,
                (record[0] & 2) != 0,
                record[1],
                record[2],
                record[3],
                record[4],
                BinaryPrimitives.ReadUInt32LittleEndian(record[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[12..]),
                (record[0] & 8) != 0,
                Age(BinaryPrimitives.ReadUInt32LittleEndian(record[16..]))
            );
        }

        var portStatuses = new PortStatus[portCount];
        var ports = header + hostCount * hostSize;
        for (var index = 0; index < portCount; index++)
        {
            // Port records follow straight after the last host record. For example, a 12-byte
            // header with 2 hosts of 20 bytes puts the first port at 52.
            var record = reply.Slice(ports + index * portSize, portSize);
            var flags = record[3];
            portStatuses[index] = new PortStatus(
                (PortMode)record[0],
                (PortDirection)record[1],
                BinaryPrimitives.ReadUInt16LittleEndian(record[4..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[12..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[16..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[24..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[28..]),
                (flags & PortSending) != 0,
                (flags & PortReceiving) != 0,
                Age(BinaryPrimitives.ReadUInt32LittleEndian(record[32..])),
                (flags & PortTesting) != 0,
                (flags & PortRdm) != 0,
                record[2],
                BinaryPrimitives.ReadUInt32LittleEndian(record[20..]),
                portSize >= 40
                    ? BinaryPrimitives.ReadUInt32LittleEndian(record[36..])
                    : null
            );
        }

        return new DeviceStatus(
            (deviceFlags & 4) != 0,
            TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(reply[8..])),
            hostStatuses,
            portStatuses,
            (deviceFlags & 16) != 0
        );
    }

    /// <summary>Parses a pre-v10 GET_STATUS reply, which reports a single host out of line.</summary>
    /// <remarks>
    ///     Synthesises one host from the device-wide figures; that host owns every port, and each port's own host
    ///     field is zero.
    /// </remarks>
    /// <exception cref="MonitorFormatException">The reply is too short or a record size is unusable.</exception>
    public static DeviceStatus ParseStatusV9(ReadOnlySpan<byte> reply)
    {
        var ports = Header(reply, StatusHeaderMin, "GET_STATUS");
        // The v9 header puts port size and count at bytes 1 and 2. The v10 header puts the host
        // size and count there instead.
        var portSize = reply[1];
        var portCount = reply[2];
        if (portCount > 0 && portSize < PortRecordMin)
        {
            throw new MonitorFormatException($"GET_STATUS port records of {portSize} bytes, need {PortRecordMin}");
        }

        if (ports + portCount * portSize > reply.Length)
        {
            throw new MonitorFormatException($"GET_STATUS of {reply.Length} bytes is too short for {portCount} port records");
        }

        var deviceFlags = reply[3];
        var portStatuses = new PortStatus[portCount];
        for (var index = 0; index < portCount; index++)
        {
            var record = reply.Slice(ports + index * portSize, portSize);
            // In v9 the port flags sit at byte 22 of the record, not byte 3 as in v10. The bit
            // values are the same.
            var flags = record[22];
            portStatuses[index] = new PortStatus(
                (PortMode)record[0],
                (PortDirection)record[1],
                BinaryPrimitives.ReadUInt16LittleEndian(record[2..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[4..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[12..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[16..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[20..]),
                (flags & PortSending) != 0,
                (flags & PortReceiving) != 0,
                Age(BinaryPrimitives.ReadUInt32LittleEndian(record[24..])),
                (flags & PortTesting) != 0,
                (flags & PortRdm) != 0,
                0,
                portSize >= 32 ? BinaryPrimitives.ReadUInt32LittleEndian(record[28..]) : 0,
                null
            );
        }

        var host = new HostStatus(
            (deviceFlags & 1) != 0,
            (deviceFlags & 2) != 0,
            (1 << portCount) - 1,
            reply[16],
            reply[17],
            reply[18],
            BinaryPrimitives.ReadUInt32LittleEndian(reply[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(reply[12..]),
            ports < StatusHeaderHostActive ? null : (deviceFlags & 8) != 0,
            ports < StatusHeaderHostActive ? null : Age(BinaryPrimitives.ReadUInt32LittleEndian(reply[20..]))
        );
        return new DeviceStatus(
            (deviceFlags & 4) != 0,
            TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(reply[4..])),
            [
                host
            ],
            portStatuses,
            (deviceFlags & 16) != 0
        );
    }

    /// <summary>Parses a GET_FRAME reply.</summary>
    /// <exception cref="MonitorFormatException">The reply is too short or its header has the wrong length.</exception>
    public static DmxFrame ParseFrame(ReadOnlySpan<byte> reply)
    {
        var data = Header(reply, FrameHeaderMin, "GET_FRAME");
        var flags = reply[3];
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(reply[4..]);
        // The frame stays empty when flag bit 0 is clear or the channel count is zero. No length
        // check is made in either case.
        var frame = Array.Empty<byte>();
        if ((flags & 1) != 0 && channels > 0)
        {
            if (data + channels > reply.Length)
            {
                throw new MonitorFormatException($"GET_FRAME of {reply.Length} bytes is too short for a {channels}-byte frame");
            }

            // The frame is copied to an array because the reply buffer is reused on the next
            // transfer.
            frame = reply.Slice(data, channels).ToArray();
        }

        // Bit 0 of the flags says whether frame data is present. The two state bits sit above it,
        // so shifting by one puts them at bits 0 and 1.
        var state = (byte)(flags >> 1);
        return new DmxFrame(
            (FrameKind)reply[1],
            reply[2],
            (state & 1) != 0,
            (state & 2) != 0,
            BinaryPrimitives.ReadUInt32LittleEndian(reply[8..]),
            Age(BinaryPrimitives.ReadUInt32LittleEndian(reply[12..])),
            frame
        );
    }

    /// <summary>Parses a RDM_RESULT reply.</summary>
    /// <exception cref="MonitorFormatException">The reply is too short or its header has the wrong length.</exception>
    public static RdmResult ParseRdmResult(ReadOnlySpan<byte> reply)
    {
        var data = Header(reply, RdmResultHeaderMin, "RDM_RESULT");
        var length = BinaryPrimitives.ReadUInt16LittleEndian(reply[4..]);
        // The data length is 16 bits, so the sum cannot overflow int. A short reply throws here
        // instead of giving a truncated result.
        if (data + length > reply.Length)
        {
            throw new MonitorFormatException($"RDM_RESULT of {reply.Length} bytes is too short for {length} bytes of data");
        }

        return new RdmResult((RdmResultState)reply[1], (RdmOutcome)reply[2], (RdmRequestKind)reply[3], reply.Slice(data, length).ToArray());
    }

    /// <summary>Parses a GET_HEALTH reply; entry headers longer than the fields read here are skipped past.</summary>
    /// <exception cref="MonitorFormatException">The reply is too short or the entries do not fit it.</exception>
    public static IReadOnlyList<HealthProblem> ParseHealth(ReadOnlySpan<byte> reply)
    {
        var entries = Header(reply, HealthHeaderMin, "GET_HEALTH");
        var entrySize = reply[1];
        var entryCount = reply[2];
        if (entryCount > 0 && entrySize < HealthEntryMin)
        {
            throw new MonitorFormatException($"GET_HEALTH entry headers of {entrySize} bytes, need {HealthEntryMin}");
        }

        var problems = new List<HealthProblem>(entryCount);
        var offset = entries;
        for (var index = 0; index < entryCount; index++)
        {
            // Both the fixed entry header and its text must fit. The first test has to come first,
            // because reading reply[offset + 3] before it could run past the end.
            if (offset + entrySize > reply.Length || offset + entrySize + reply[offset + 3] > reply.Length)
            {
                throw new MonitorFormatException($"GET_HEALTH of {reply.Length} bytes is too short for {entryCount} entries");
            }

            var textLength = reply[offset + 3];
            problems.Add(
                new HealthProblem(
                    BinaryPrimitives.ReadUInt16LittleEndian(reply[offset..]),
                    (HealthSeverity)reply[offset + 2],
                    Encoding.UTF8.GetString(reply.Slice(offset + entrySize, textLength))
                )
            );
            // The step uses entrySize, not HealthEntryMin, so longer entry headers from newer
            // firmware are skipped.
            offset += entrySize + textLength;
        }

        return problems;
    }

    /// <summary>Parses a GET_SETTINGS reply.</summary>
    /// <exception cref="MonitorFormatException">The reply is too short or its header has the wrong length.</exception>
    public static IReadOnlyList<SettingEntry> ParseSettings(ReadOnlySpan<byte> reply)
    {
        var body = Header(reply, SettingsHeaderMin, "GET_SETTINGS");
        return ParseEntries(reply[body..]);
    }

    /// <summary>Parses bare setting entries, without a header.</summary>
    public static IReadOnlyList<SettingEntry> ParseEntries(ReadOnlySpan<byte> body)
    {
        var entries = new List<SettingEntry>();
        var offset = 0;
        // Each entry is key, index, length, then the value. A partial trailing entry stops parsing
        // without an exception and keeps the entries read before it.
        while (offset + 3 <= body.Length)
        {
            var length = body[offset + 2];
            if (offset + 3 + length > body.Length)
            {
                break;
            }

            entries.Add(new SettingEntry(body[offset], body[offset + 1], body.Slice(offset + 3, length).ToArray()));
            offset += 3 + length;
        }

        return entries;
    }

    /// <summary>Serialises setting entries for SET_SETTINGS.</summary>
    /// <exception cref="ArgumentException">An entry value is longer than 255 bytes.</exception>
    public static byte[] EncodeEntries(IEnumerable<SettingEntry> entries)
    {
        var bytes = new List<byte>();
        foreach (var entry in entries)
        {
            // The length goes on the wire as one byte, so a value over 255 bytes could not be
            // encoded.
            if (entry.Value.Length > 255)
            {
                throw new ArgumentException($"setting 0x{entry.Key:X2} has a value of {entry.Value.Length} bytes");
            }

            bytes.Add(entry.Key);
            bytes.Add(entry.Index);
            bytes.Add((byte)entry.Value.Length);
            bytes.AddRange(entry.Value);
        }

        return bytes.ToArray();
    }

    /// <summary>Checks a reply's header length and returns it.</summary>
    /// <exception cref="MonitorFormatException">The reply is empty or its header is too short or longer than the reply.</exception>
    static int Header(ReadOnlySpan<byte> reply, int minimum, string what)
    {
        if (reply.Length == 0)
        {
            throw new MonitorFormatException($"{what}: empty reply");
        }

        var length = reply[0];
        if (length < minimum)
        {
            throw new MonitorFormatException($"{what}: header of {length} bytes, need {minimum}");
        }

        // The declared header length must fit in the reply. The callers rely on this before
        // reading fixed offsets below it.
        if (length > reply.Length)
        {
            throw new MonitorFormatException($"{what}: header of {length} bytes in a {reply.Length}-byte reply");
        }

        return length;
    }

    /// <summary>Converts the firmware 0xFFFF_FFFF "never" age to null.</summary>
    static TimeSpan? Age(uint ms) => ms == Never ? null : TimeSpan.FromMilliseconds(ms);
}
